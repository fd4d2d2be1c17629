/*
 * Immutable value describing one entry of a device directory listing.
 */
namespace Brireria.Bll.Device;

public sealed record DeviceFileEntry(string Name, string FilePath, string ModifyTime, bool IsFile = false, long SizeValue = 0); 
