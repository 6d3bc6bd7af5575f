namespace Zalvotia.Ics.MixingValveAuth.Localization;

/// <summary>
/// Localization resource of this module.
/// </summary>
public class MixingValveAuthResource
{
}
