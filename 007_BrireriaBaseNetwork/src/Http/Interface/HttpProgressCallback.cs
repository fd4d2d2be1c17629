namespace Brireria.Base.Network.Http.Interface;

/// <summary>
/// 传输进度回调：已传输字节数、总字节数。
/// </summary>
public delegate void HttpProgressCallback(long transferred, long total);
