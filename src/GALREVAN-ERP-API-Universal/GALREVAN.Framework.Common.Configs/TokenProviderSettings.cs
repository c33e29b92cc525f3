namespace GALREVAN.Framework.Common.Configs
{
    /// <summary>
    /// Token provider settings, bound from the configuration's "TokenProviderSettings" section
    /// </summary>
    public class TokenProviderSettings
    {
        public string Issuer { get; set; }
        public string Audience { get; set; }
    }
}
