using Brireria.Base.DB.DAL.DapperData;
using Brireria.Core.Program.Models.Entity;

namespace Brireria.Core.Program.DbAccess.DataAccess;

/// <summary>
/// All access comes from DataAccessBase for Schedule2PlaylistEntity. Nothing is added here.
/// </summary>
public class Schedule2PlaylistDataAccess : DataAccessBase<Schedule2PlaylistEntity>
{

}
