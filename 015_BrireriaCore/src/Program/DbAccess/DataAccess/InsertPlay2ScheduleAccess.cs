/*
 * Data access for InsertPlay2ScheduleEntity rows, using only inherited DataAccessBase members.
 */
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Core.Program.Models.Entity;

namespace Brireria.Core.Program.DbAccess.DataAccess;

public class InsertPlay2ScheduleAccess : DataAccessBase<InsertPlay2ScheduleEntity>
{

}
