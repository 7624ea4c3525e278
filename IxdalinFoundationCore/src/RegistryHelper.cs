using Microsoft.Win32;

namespace Ixdalin.Foundation.Core;

internal static class RegistryHelper
{
    /// <summary>
    /// Reads a value under a key of the hive's view; a missing value or a refused read is a
    /// <see cref="RegistryAccessException"/>.
    /// </summary>
    public static Result<T, RegistryAccessException> GetSubKeyValue<T>(RegistryHive hive, RegistryView view, string subKey, string valueName)
    {
        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey? key = baseKey.OpenSubKey(subKey);

            return key?.GetValue(valueName) is T value
                ? value
                : throw new KeyNotFoundException($"No value '{valueName}' of type {typeof(T).Name}");
        }
        catch (Exception ex) when (!ex.IsCritical())
        {
            return new RegistryAccessException($"Could not read registry value '{hive}\\{subKey}\\{valueName}'", ex);
        }
    }
}
