using Newtonsoft.Json;
using System;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// List of functions that the application exposes.
    [Serializable]
    public class AppFunctions
    {
    }
}
