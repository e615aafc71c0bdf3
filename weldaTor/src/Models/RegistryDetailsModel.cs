/*
 * Describes one registry operation: a root key, path and value name to target, the value as text
 * or as an object with its RegistryValueKind, and which RegistryDetailsActions step to take.
 */
using Microsoft.Win32;

namespace weldaTor.Models
{
    public enum RegistryDetailsActions
    {
        AddUpdateValue,
        CreateKey,
        DeleteKey,
        DeleteValue,
        SpecialAction,
        AddUpdateValueBinary
    }

    public class RegistryDetails
    {
        public string KeyPath { get; set; }
        public string KeyName { get; set; }
        public string KeyValue { get; set; }
        public RegistryValueKind KeyType { get; set; }
        public RegistryDetailsActions Action { get; set; }
        public RegistryKey KeyRoot { get; set; }
        public object KeyObjectValue { get; set; }
    }
}
