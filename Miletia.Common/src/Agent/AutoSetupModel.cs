namespace Miletia.Common.Agent
{
    /// <summary>
    /// Setup data given to the agent at install time, as decrypted JSON.
    /// </summary>
    public class AutoSetupModel
    {
        public string DNS { get; set; }

        public string ProxyServer { get; set; }

        public string ProxyLogin { get; set; }

        public string ProxyPassword { get; set; }

        public string Tag1 { get; set; }
        public string Tag2 { get; set; }
        public string Tag3 { get; set; }
        public string Tag4 { get; set; }
        public string Tag5 { get; set; }

        public string TagDynamic1 { get; set; }
        public string TagDynamic2 { get; set; }
        public string TagDynamic3 { get; set; }
        public string TagDynamic4 { get; set; }
        public string TagDynamic5 { get; set; }
    }
}
