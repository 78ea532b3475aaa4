/*
 * Checks signed JSON Web Token license strings against a built-in ECDSA public key and, once a
 * token passes, stores its claims and maps its license type to a level of "PRO" or "FREE".
 * set_license_token is the entry point: it parses the token, waits on is_jwt_valid for the
 * signature check, and only then overwrites the public fields that the getters return. Until a
 * token is accepted, the instance reports "FREE" and the text "null" for its other string values.
 */
using System;
using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;
using System.Net.Http;
using DeviceId;
using DeviceId.Windows;

namespace scarecrow_agent
{
    public class License_manager
    {

        /// <summary>
        /// PEM-encoded ECDSA public key that is_jwt_valid loads to verify token signatures;
        /// get_public_key also hands it out unchanged.
        /// </summary>
        private static string license_public_key =
            " -----BEGIN PUBLIC KEY-----\r\n" +
            "        MHYwEAYHKoZIzj0CAQYFK4EEACIDYgAEG7vGiQYLiNSUlQ6ExPm1zvAxDzvLyZsg\r\n" +
            "        IDCJ0L3Bw92YovPKY21zm6vyvCB8RYtGAhlx5i0x3B5PJrtFWsBTnrNezf+UZptk\r\n" +
            "        Lgnk4NVvatmB/gbuje0XWL2UuA3CbdO6\r\n" +
            "        -----END PUBLIC KEY-----";

        public string LICENSE_TOKEN;
        public string SCARECROW_LICENSE_LEVEL;
        /// <summary>
        /// Filled from the token's "exp" claim on acceptance; nothing in this class compares it
        /// with the current time.
        /// </summary>
        public DateTime license_expiry_date;

        public string LICENSE_ISSUED_TO;
        public string LICENSE_TYPE;
        
                
        /// <summary>
        /// Defaults are the literal text "null", not null references, so callers of the getters
        /// always receive a non-null string before any license is set.
        /// </summary>
        public License_manager()
        {
            LICENSE_TOKEN = "null";
            SCARECROW_LICENSE_LEVEL = "FREE";
            LICENSE_ISSUED_TO = "null";
            LICENSE_TYPE = "null";
        }

        
        public string get_public_key()
        {
            return license_public_key;
        }

        public string get_license_level()
        {
            // Return structure below back to the caller

            return (SCARECROW_LICENSE_LEVEL);
        }

        public string get_license_issued_to()
        {
            // Return structure below back to the caller

            return (LICENSE_ISSUED_TO);
        }

        public string get_license_type()
        {
            // Return structure below back to the caller

            return (LICENSE_TYPE);
        }

        public string get_license_token()
        {
            // Return structure below back to the caller

            return (LICENSE_TOKEN);
        }

        /// <summary>
        /// Returns false and leaves every field unchanged if the token fails to parse or verify;
        /// only a verified token changes the stored license.
        /// </summary>
        public Boolean set_license_token(string new_license_token)
        {
            // Sets the agent license token and then attempts to validate it
            // if its goos, sets the license level.

            Scarecrow_agent.my_scarecrow.LogOutput(this, "Setting new licence token", Scarecrow.LogLevelType.Debug);

            JsonWebTokenHandler handler = new JsonWebTokenHandler();
            JsonWebToken token = null;
            try
            {
                // Reading only decodes the header and claims; it proves nothing about the
                // signature, which is checked next.
                token = handler.ReadJsonWebToken(new_license_token);
            }
            catch (Exception)
            {
                Scarecrow_agent.my_scarecrow.LogOutput(this, "License entered is invalid, failed to parse json web token.", Scarecrow.LogLevelType.Error);

                return false;
            }

            Scarecrow_agent.my_scarecrow.LogOutput(this, "Checking JWT has valid signature", Scarecrow.LogLevelType.Debug);
            
            // token is not null, test signature
            var result_Task = is_jwt_valid(new_license_token);
            // Blocks until the async check finishes, so this method can stay synchronous for its
            // callers.
            result_Task.Wait();
            if (result_Task.Result != true)
            {
                // result is false
                Scarecrow_agent.my_scarecrow.LogOutput(this, "License entered is invalid, failed signature check", Scarecrow.LogLevelType.Warning);

                return false;
            }

            // If this is true, set the local vars from the token & new license token and return true

            Scarecrow_agent.my_scarecrow.LogOutput(this, "Updating licence manager from token.", Scarecrow.LogLevelType.Debug);

            DateTime token_expiry_date, token_issue_date, token_activate_date;
            

            // "exp", "iat" and "nbf" are whole seconds since the Unix epoch, read as text, parsed
            // to Int64 and converted to UTC; for example, "3600" becomes one hour after the epoch.
            token_expiry_date = DateTimeOffset.FromUnixTimeSeconds(Int64.Parse(token.GetClaim("exp").Value.ToString())).UtcDateTime;
            token_issue_date = DateTimeOffset.FromUnixTimeSeconds(Int64.Parse(token.GetClaim("iat").Value.ToString())).UtcDateTime;
            token_activate_date = DateTimeOffset.FromUnixTimeSeconds(Int64.Parse(token.GetClaim("nbf").Value.ToString())).UtcDateTime;

            var license_type = token.GetClaim("license_type");
            var license_issued_to = token.GetClaim("issued_to");

            // set class vars
            license_expiry_date = token_expiry_date;
            // These fields are assigned only after the signature check passes, so a rejected token
            // never replaces a previously accepted license.
            LICENSE_ISSUED_TO = license_issued_to.Value.ToString();
            LICENSE_TYPE = license_type.Value.ToString();
            LICENSE_TOKEN = new_license_token;

            // set license status
            switch (LICENSE_TYPE)
            {

                // Matching is exact and case-sensitive: "alpha_tester" or "PRO" gives "PRO", while
                // "pro" or any other value falls to "FREE".
                case ("alpha_tester"):
                    SCARECROW_LICENSE_LEVEL = "PRO";
                    break;

                case ("PRO"):
                    SCARECROW_LICENSE_LEVEL = "PRO";
                    break;

                default:
                    SCARECROW_LICENSE_LEVEL = "FREE";
                    break;

            }

            Scarecrow_agent.my_scarecrow.LogOutput(this, $"License set - license_type: {LICENSE_TYPE} - issued to: {LICENSE_ISSUED_TO} - issued at: {token_issue_date} - expires at: {token_expiry_date}", Scarecrow.LogLevelType.Debug);
            Scarecrow_agent.my_scarecrow.LogOutput(this, $"Version now running: {SCARECROW_LICENSE_LEVEL}", Scarecrow.LogLevelType.Information);

            return true;
        }
        
     
    /// <summary>
    /// Parses the token again on its own, builds validation parameters around the embedded key, and
    /// returns true only when the handler reports the token valid. Parse failures and validation
    /// exceptions are logged and turned into false instead of being thrown.
    /// </summary>
    async Task<bool> is_jwt_valid(string string_token)
        {

            Microsoft.IdentityModel.JsonWebTokens.JsonWebTokenHandler handler = new Microsoft.IdentityModel.JsonWebTokens.JsonWebTokenHandler();
            
            JsonWebToken token = null;
            try
            {
                token = handler.ReadJsonWebToken(string_token);
            }
            catch (Exception)
            {
                Scarecrow_agent.my_scarecrow.LogOutput(this, "License entered is invalid, failed to parse json web token.", Scarecrow.LogLevelType.Error);

                return false;
            }

            Scarecrow_agent.my_scarecrow.LogOutput(this, "Creating ECDsa instance", Scarecrow.LogLevelType.Debug);

            // Create an ECDsa instance from the public key

            var ecdsa = ECDsa.Create();
            // The key is imported from the PEM text on every call, so a change to
            // license_public_key takes effect on the next validation.
            ecdsa.ImportFromPem(license_public_key.AsSpan());

            Scarecrow_agent.my_scarecrow.LogOutput(this, "Setting token parameters", Scarecrow.LogLevelType.Debug);

            TokenValidationParameters parameters = new TokenValidationParameters();
            parameters.IssuerSigningKey = new ECDsaSecurityKey(ecdsa);

            parameters.ValidateAudience = false;
            parameters.ValidateLifetime = false;
            // Issuer validation is on by default in TokenValidationParameters, so the token's
            // "iss" claim must equal this value.
            parameters.ValidIssuer = "license.vendor.example";

            // Requires the signature to verify against IssuerSigningKey, the embedded public key.
            parameters.ValidateIssuerSigningKey = true;
            parameters.ValidateActor = false;
            parameters.ValidateTokenReplay = false;
            Scarecrow_agent.my_scarecrow.LogOutput(this, "Validating the token", Scarecrow.LogLevelType.Debug);

            try
            {
                // ValidateTokenAsync reports most failures through result.IsValid instead of
                // throwing; the catch below handles anything it does throw.
                var result = await handler.ValidateTokenAsync(token, parameters);

                if (result.IsValid != true)
                {
                    Scarecrow_agent.my_scarecrow.LogOutput(this, "License entered is invalid", Scarecrow.LogLevelType.Warning);
                    return false;
                }

                Scarecrow_agent.my_scarecrow.LogOutput(this, "License entered is valid! This is a valid JWT License issued by vendor.example", Scarecrow.LogLevelType.Information);
                return true;

            }
            catch (Exception ex)
            {
                Scarecrow_agent.my_scarecrow.LogOutput(this, $"Token Validation Error {ex}", Scarecrow.LogLevelType.Error);
                return false;
            }

        }
    }
    }
