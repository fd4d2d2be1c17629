/*
 * Maps device group tree nodes between the view model and the database entity in both directions,
 * copying expand state, order, level, name, parent id and group type field by field. When
 * converting toward the database, a null or empty Id is never copied. New groups therefore reach
 * the entity without a caller-supplied Id, while existing groups keep theirs.
 */
using brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.Model.Device;

namespace brireria.Core.Device.Util;

public class DeviceGroupModelConvert
{
    /// <summary>
    /// Copies every field including Id, so the model carries the stored identity.
    /// </summary>
    public static DeviceGroupModel DeviceGroupModelByDB(DeviceGroupModelEntity deviceGroupModelEntity)
    {
        return new DeviceGroupModel()
        {
            Expand = deviceGroupModelEntity.Expand,
            Id = deviceGroupModelEntity.Id,
            OrderIndex = deviceGroupModelEntity.OrderIndex,
            Level = deviceGroupModelEntity.Level,
            Name = deviceGroupModelEntity.Name,
            Pid = deviceGroupModelEntity.Pid,
            GroupType = deviceGroupModelEntity.GroupType
        };
    }

    public static DeviceGroupModelEntity DeviceGroupModelToDB(DeviceGroupModel deviceGroupModel)
    {
        // For an unsaved group, Id is left at the entity's own initial value instead of being
        // overwritten with an empty string.
        if(string.IsNullOrEmpty(deviceGroupModel.Id) == true)
        {
            return new DeviceGroupModelEntity()
            {
                Expand = deviceGroupModel.Expand,
                OrderIndex = deviceGroupModel.OrderIndex,
                Level = deviceGroupModel.Level,
                Name = deviceGroupModel.Name,
                Pid = deviceGroupModel.Pid,
                GroupType = deviceGroupModel.GroupType
            };
        }

        return new DeviceGroupModelEntity()
        {
            Expand = deviceGroupModel.Expand,
            Id = deviceGroupModel.Id,
            OrderIndex = deviceGroupModel.OrderIndex,
            Level = deviceGroupModel.Level,
            Name = deviceGroupModel.Name,
            Pid = deviceGroupModel.Pid,
            GroupType = deviceGroupModel.GroupType
        };
    }



    /// <summary>
    /// Applies the same Id rule as the single-item overload to each element and keeps the input
    /// order.
    /// </summary>
    public static List<DeviceGroupModelEntity> DeviceGroupModelToDB(List<DeviceGroupModel> deviceGroupModelList)
    {
        // A null or empty list returns a new empty list, so callers can iterate the result without
        // a null check.
        if (deviceGroupModelList == null ||  deviceGroupModelList.Any() ==false )
        {
            return new List<DeviceGroupModelEntity>();
        }
        List<DeviceGroupModelEntity> deviceGroupModelEntities = new List<DeviceGroupModelEntity>();
        foreach (var deviceGroupModel in deviceGroupModelList)
        {
            // Example: a list with one group whose Id is empty and one group with an Id yields two
            // entities, the first with no Id copied and the second with its Id.
            if (string.IsNullOrEmpty(deviceGroupModel.Id) == true)
            {
                deviceGroupModelEntities.Add(new DeviceGroupModelEntity()
                {
                    Expand = deviceGroupModel.Expand,
                    OrderIndex = deviceGroupModel.OrderIndex,
                    Level = deviceGroupModel.Level,
                    Name = deviceGroupModel.Name,
                    Pid = deviceGroupModel.Pid,
                    GroupType = deviceGroupModel.GroupType
                });
            }
            else
            {
                deviceGroupModelEntities.Add(new DeviceGroupModelEntity()
                {
                    Expand = deviceGroupModel.Expand,
                    Id = deviceGroupModel.Id,
                    OrderIndex = deviceGroupModel.OrderIndex,
                    Level = deviceGroupModel.Level,
                    Name = deviceGroupModel.Name,
                    Pid = deviceGroupModel.Pid,
                    GroupType = deviceGroupModel.GroupType
                });
            }
        }

        return deviceGroupModelEntities;
    }
}
