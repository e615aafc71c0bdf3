/*
 * Serializable set of five free tags and five automatic tags. Each automatic tag TagAutoN is
 * paired with a TagAutoNCmd string.
 */
using System;

namespace Miletia.Common.Agent.Groups
{
    [Serializable]
    public class CustomTags
    {
        public string Tag1 { get; set; }
        public string Tag2 { get; set; }
        public string Tag3 { get; set; }
        public string Tag4 { get; set; }
        public string Tag5 { get; set; }

        public string TagAuto1 { get; set; }
        public string TagAuto1Cmd { get; set; }
        public string TagAuto2 { get; set; }
        public string TagAuto2Cmd { get; set; }
        public string TagAuto3 { get; set; }
        public string TagAuto3Cmd { get; set; }
        public string TagAuto4 { get; set; }
        public string TagAuto4Cmd { get; set; }
        public string TagAuto5 { get; set; }
        public string TagAuto5Cmd { get; set; }
    }
}
