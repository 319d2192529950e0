/*
 * Decrypts one configuration value in place: when the section's "encrypted" flag is true or
 * absent, the key's value is replaced by its Rijndael-decrypted text, and the same configuration
 * is returned for chaining.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using WebPortal.Types.Crypto;

namespace LORVOLIX
{
    public static class IConfigurationExtensions
    {
        public static IConfiguration Unprotect(this IConfiguration cfg, string section, string key)
        {
            var s = cfg.GetSection(section);
            var encrypted = s.GetValue<bool?>("encrypted");

            if (encrypted ?? true)
            {
                var value = s.GetValue<string>(key);
                if (value != null)
                    s[key] = Rijndael.Decrypt(value, "REPLACE_WITH_DECRYPTION_KEY");
            }

            return cfg;
        }
    }
}
