/*
 * Talks to the license web service over one shared HttpClient. ValidateAsync posts the application
 * id and key and turns the reply into a LicenseValidationResult, while ReportToolUsage posts a
 * usage record without waiting for it. A key counts as valid only when the server answers with a
 * success status and a body that parses as the boolean true. Network and other failures during
 * validation produce a valid result flagged as Unreachable. Callers that must tell an offline pass
 * from a confirmed one have to check that flag.
 */
using System;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalnoNia.Licensing
{
    public sealed class LicenseValidationResult
    {
        public bool IsValid { get; init; }

        /// <summary>
        /// True only when validation could not complete; in that case IsValid is also true and
        /// Message gives the reason.
        /// </summary>
        public bool Unreachable { get; init; }

        public string Message { get; init; } = string.Empty;
    }

    [SupportedOSPlatform("windows")]
    public static class LicenseClient
    {
        /// <summary>
        /// Asks the license server whether the key is valid. When the server cannot be
        /// reached the key is treated as valid so work is never blocked by an outage.
        /// </summary>
        public static async Task<LicenseValidationResult> ValidateAsync(string licenseKey)
        {
            try
            {
                string payload = JsonSerializer.Serialize(new
                {
                    ApplicationId = LicenseSettings.ApplicationId,
                    LicenseKey = licenseKey?.Trim() ?? string.Empty
                });
                using StringContent content = new StringContent(payload, Encoding.UTF8, "application/json");
                using HttpResponseMessage response =
                    await Http.PostAsync("license/validateInExecution", content).ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    return new LicenseValidationResult
                    {
                        IsValid = false,
                        Message = $"The license server answered {(int)response.StatusCode}."
                    };
                }

                // parsed is false whenever TryParse fails, so valid needs both a successful parse
                // and a true value: a body of " True " gives true, while "1" or "yes" gives false.
                bool valid = bool.TryParse(body.Trim(), out bool parsed) & parsed;
                return new LicenseValidationResult
                {
                    IsValid = valid,
                    Message = valid ? string.Empty : "The license key is invalid, expired or inactive."
                };
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return new LicenseValidationResult
                {
                    IsValid = true,
                    Unreachable = true,
                    Message = "The license server could not be reached."
                };
            }
            catch (Exception ex)
            {
                return new LicenseValidationResult
                {
                    IsValid = true,
                    Unreachable = true,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Reports one use of the tool in the background; failures are ignored.
        /// </summary>
        public static void ReportToolUsage(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey) || !LicenseSettings.IsConfigured)
                return;

            try
            {
                // The record carries local time, the domain-qualified user name, the machine name,
                // the application id and the trimmed key.
                string payload = JsonSerializer.Serialize(new
                {
                    Date = DateTime.Now,
                    User = Environment.UserDomainName + "\\" + Environment.UserName,
                    Machine = Environment.MachineName,
                    ApplicationId = LicenseSettings.ApplicationId,
                    LicenseKey = licenseKey.Trim()
                });
                StringContent content = new StringContent(payload, Encoding.UTF8, "application/json");
                // The post is not awaited: the continuation disposes the request content once the
                // post finishes and reads task.Exception, so a failed post leaves no unobserved
                // exception.
                Http.PostAsync("tool-usage", content).ContinueWith(task =>
                {
                    content.Dispose();
                    _ = task.Exception;
                }, TaskScheduler.Default);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shared by both calls; when the ten-second timeout expires it raises a
        /// TaskCanceledException, which ValidateAsync treats as unreachable.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            BaseAddress = new Uri(LicenseSettings.ApiUrl),
            Timeout = TimeSpan.FromSeconds(10)
        };
    }
}
