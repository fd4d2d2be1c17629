/*
 * A view model deriving from ViewModelBase that adds no members.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Program.ProgramCheck.Models
{
    public class PublishCheckModel : ViewModelBase
    {
        public PublishCheckModel()
        {
            
        }
    }
}
