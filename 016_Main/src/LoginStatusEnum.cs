/*
 * Three login states: not logged in, logging in, logged in.
 */
namespace Main
{
    public enum LoginStatusEnum
    {
        NotLogin,
        Logining,
        Logined,
    }
}
