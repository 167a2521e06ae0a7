/*
 * Defines two plain result models: one for an upload job's id, time and state, and one saying
 * whether a client is allowed, with a message only on denial.
 */
using System;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public class UploadResult
    {
        public string job_id { get; set; }
        public DateTime timestamp { get; set; }
        public string state { get; set; }
    }

    // 권한 처리를 담당하는 반환 모델 클래스
    public class ClientAuthorizationResult
    {
        public bool IsAllowed { get; private set; }
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// The private setters leave these factories to fill the properties; Allowed keeps
        /// ErrorMessage null.
        /// </summary>
        public static ClientAuthorizationResult Allowed() => new ClientAuthorizationResult { IsAllowed = true, ErrorMessage = null };
        public static ClientAuthorizationResult Denied(string errorMessage) => new ClientAuthorizationResult { IsAllowed = false, ErrorMessage = errorMessage };
    }
}
