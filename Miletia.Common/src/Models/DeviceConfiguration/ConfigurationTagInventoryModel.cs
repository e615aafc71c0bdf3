/*
 * Holds five free tag strings and five automatic tags, each automatic tag paired with a command
 * string, beside the message fields.
 */
using System;

namespace Miletia.Common.Models.DeviceConfiguration
{
    [Serializable()]
    public class ConfigurationTagInventoryModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public String Tag_1 { get; set; }

        public String Tag_2 { get; set; }

        public String Tag_3 { get; set; }

        public String Tag_4 { get; set; }

        public String Tag_5 { get; set; }

        /// <summary>
        /// TagAuto_n pairs with TagAuto_n_Command by its number; the slots are fixed properties, so
        /// a sixth tag needs two new members.
        /// </summary>
        public String TagAuto_1 { get; set; }

        public String TagAuto_1_Command { get; set; }

        public String TagAuto_2 { get; set; }

        public String TagAuto_2_Command { get; set; }

        public String TagAuto_3 { get; set; }

        public String TagAuto_3_Command { get; set; }

        public String TagAuto_4 { get; set; }

        public String TagAuto_4_Command { get; set; }

        public String TagAuto_5 { get; set; }

        public String TagAuto_5_Command { get; set; }

        public String Message { get; set; }
    }
}
