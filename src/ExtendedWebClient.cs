using System;
using System.Net;

namespace RedfinSitter {
    class ExtendedWebClient : WebClient {
        /// <summary>
        /// time-out of each request in milliseconds, -1 for none
        /// </summary>
        public int Timeout { get; set; }

        protected override WebRequest GetWebRequest(Uri address) {
            var request = base.GetWebRequest(address);
            request.Timeout = Timeout;
            return request;
        }
    }
}
