using System;

namespace Miletia.Common.Models.Monitor
{
    /// <summary>
    /// A running application.
    /// </summary>
    [Serializable]
    public class ApplicationModel : IModelCommand
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }

        public string Name { get; set; }
    }
}
