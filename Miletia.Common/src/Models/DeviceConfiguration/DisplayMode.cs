using System;

namespace Miletia.Common.Models.DeviceConfiguration
{
    /// <summary>
    /// One display mode of a screen.
    /// </summary>
    [Serializable]
    public class DisplayMode : IModelCommand
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }

        public int Id { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public int BitColor { get; set; }

        public int Frequency { get; set; }

        public bool Current { get; set; }

        public ExtendAction ExtendType { get; set; }
    }
}
