/*
 * Member names become HwSetting.type text through ToString.
 */
namespace ReferenceSource;
public enum TargetDeviceType
{
	None,
	ISTPro_edit,
	set_function,
}
