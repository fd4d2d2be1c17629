/*
 * Inserts or updates a MediaStoreEntity keyed by Uuid: a primary-key lookup picks Insert when no
 * row exists, and Update otherwise.
 */
using Dapper;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.DB.DAL.DBModels;

namespace Brireria.Core.Program.DbAccess.Media;

public class MediaStoreDataAccess : DataAccessBase<MediaStoreEntity>
{
    public bool AddOrUpdate(MediaStoreEntity data)
    {
        bool isOk;
        var findRet = SelectByPrimaryKey(data.Uuid);
        if (findRet == null)
        {
            // Success here means Insert returned a non-null value.
            isOk = Insert(data) != null;
        }
        else
        {
            isOk = Update(data);
        }
        return isOk;
    }
}
