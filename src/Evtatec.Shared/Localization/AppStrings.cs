/*
 * An empty sealed class in the localization namespace, with no members.
 */
namespace Evtatec.Shared.Localization;

public sealed class AppStrings
{
}
