/*
 * Checks an SDK configuration and logs at most one warning, for the first problem found, without
 * throwing or stopping startup. Validate chains the partner key, app id and app name checks with
 * null-coalescing, so a later check runs only when every earlier one returned null. Each check
 * returns either null or a message built by GenerateWarning. The setup instructions are appended
 * only for a missing config, a missing or failing partner key, and a missing app id.
 */
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Fenlario.NET.Sdk.Core
{
    internal class ConfigValidator
    {
        private readonly ILogger m_logger;

        public ConfigValidator(ILogger logger)
        {
            m_logger = logger;
        }

        public void Validate(Config config)
        {
            if (config == null)
            {
                m_logger.Write(GenerateWarning(@"No SDK configuration provided.", true), LogLevel.Warning);
                return;
            }

            // Order matters: a bad partner key hides any app id or app name problem, because ??
            // stops at the first non-null message.
            string validationError =
                GetPartnerKeyValidationError(config.PartnerKey) ??
                GetAppIdValidationError(config.AppId) ??
                GetAppNameValidationError(config.AppName);

            if (validationError != null)
                m_logger.Write(validationError, LogLevel.Warning);
        }

        private static string GetPartnerKeyValidationError(string partnerKey)
        {
            if (string.IsNullOrEmpty(partnerKey))
                return GenerateWarning("No PartnerKey provided.", true);

            if (!ValidateCrc(partnerKey))
                return GenerateWarning("Invalid PartnerKey.", true);

            return null;
        }

        /// <summary>
        /// The text before the first dash is compared with a CRC-16 CCITT checksum of everything
        /// after it. The rest is rejoined with dashes, so inner dashes stay part of the hashed
        /// text. E.g. "ABCD-x-y" hashes the ASCII bytes of "x-y" and compares the result with
        /// "ABCD".
        /// </summary>
        private static bool ValidateCrc(string key)
        {
            var partnerKeyParts = key.Split('-');
            var crc = partnerKeyParts[0];
            var rawKey = string.Join("-", partnerKeyParts.Skip(1));
            var hasher = new Crc16Ccitt(InitialCrcValue.NonZero1);

            // "X4" gives four uppercase hex digits; the comparison below ignores case, so a
            // lowercase checksum in the key also matches.
            var hashed = hasher.ComputeChecksum(Encoding.ASCII.GetBytes(rawKey)).ToString("X4", CultureInfo.InvariantCulture).PadLeft(4, '0');

            return string.Equals(crc, hashed, StringComparison.InvariantCultureIgnoreCase);
        }

        private static string GetAppIdValidationError(string appId)
        {
            if (string.IsNullOrEmpty(appId))
                return GenerateWarning("No AppId provided.", true);

            // Length is checked before the character rule, so a short id with bad characters
            // reports only the length.
            if (appId.Length < 3)
                return GenerateWarning("AppId should be minimum 3 characters.", false);

            if (appId.Length > 100)
                return GenerateWarning("AppId should be no longer than 100 characters.", false);

            // Allows only ASCII letters, digits, dashes and underscores; length is already
            // bounded, so this only checks characters.
            var alphaNumericRegex = new Regex(@"^[A-Za-z0-9\-_]+$");
            if (!alphaNumericRegex.IsMatch(appId))
                return GenerateWarning("AppId is invalid. Should consist of letters, numbers, underscores or dashes.", false);

            return null;
        }

        private static string GetAppNameValidationError(string appName)
        {
            // A missing name gets a short warning only, since the app id serves as the fallback
            // name.
            if (string.IsNullOrEmpty(appName))
                return GenerateWarning("No AppName provided. Will fallback to using AppId as name.", false);

            if (appName.Length > 100)
                return GenerateWarning(@"AppName should be no longer than 100 characters.", false);

            // Accepts only characters from space (0x20) through 0x7F, so any non-ASCII or control
            // character fails here before the stricter pattern below.
            var asciiRegex = new Regex(@"^[\x20-\x7F]*$");
            if (!asciiRegex.IsMatch(appName))
                return GenerateWarning(@"AppName can only contain ASCII characters", false);

            // The name must start with a letter or digit; after that, spaces, ampersands and
            // dashes may appear. E.g. "A & B" passes and "-App" fails.
            var alphaNumericRegex = new Regex(@"^[A-Za-z0-9]+[A-Za-z0-9 &-]*$");
            if (!alphaNumericRegex.IsMatch(appName))
                return GenerateWarning("AppName is invalid. Name should consist of letters, numbers, spaces, ampersands and dashes. Name should not begin with spaces, ampersands or dashes.", false);

            return null;
        }

        /// <summary>
        /// The multi-line instructions are appended after a newline only when showLongMessage is
        /// true; otherwise the message is returned unchanged.
        /// </summary>
        private static string GenerateWarning(string message, bool showLongMessage = false)
        {
            var longMessage = @"
                Add keys to the config object on initialization.
                E.g. var config = new Config(
                    partnerKey: 'my-partner-key-from-developer-zone',
                    appId: 'my-self-chosen-app-id',
                    appName: 'My App Name'
                );

                Please obtain a valid partner key from https://developer.example.
                The key will ensure interoperability with other Fenlario apps and services, and mitigate
                some co-existence issues with other softphone applications.

                The package will continue to work without the keys, but we do not recommend production release
                without it. Read more on the Developer Zone.
            ";

            if (showLongMessage)
            {
                message = message + "\n" + longMessage;
            }

            return message;
        }
    }
}
