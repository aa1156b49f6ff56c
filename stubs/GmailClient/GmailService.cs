// Stand-in for the package Google.Apis.Gmail.v1, which NuGet does not serve here: only the members that
// src/Program.cs calls, sent by the served Google.Apis client. GMAIL_API_URI overrides Gmail's address.
using Google.Apis.Discovery;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Google.Apis.Gmail.v1.Data {
    /// <summary>
    /// The library's Message also has id, threadId, labelIds and other fields, but this stub keeps
    /// only raw, so any id in the server's reply is dropped when the response is read.
    /// </summary>
    public class Message {
        [JsonProperty("raw")]
        public string Raw { get; set; }
    }
}

namespace Google.Apis.Gmail.v1 {
    public class GmailService : BaseClientService {
        public GmailService(Initializer initializer) : base(initializer) {
            Users = new UsersResource(this);
        }

        public UsersResource Users { get; }
        public override string Name => "gmail";
        public override string BaseUri => Environment.GetEnvironmentVariable("GMAIL_API_URI") ?? "https://gmail.googleapis.com/";
        public override string BasePath => "";
        public override IList<string> Features => [];

        public static class Scope {
            public const string GmailSend = "https://www.googleapis.com/auth/gmail.send";
        }
    }

    public class UsersResource(IClientService service) {
        public MessagesResource Messages { get; } = new MessagesResource(service);

        public class MessagesResource(IClientService service) {
            public SendRequest Send(Message body, string userId) => new SendRequest(service, body, userId);
        }

        public class SendRequest : ClientServiceRequest<Message> {
            private readonly Message body;

            public SendRequest(IClientService service, Message body, string userId) : base(service) {
                this.body = body;
                UserId = userId;
                InitParameters();
                RequestParameters.Add("userId", new Parameter { Name = "userId", ParameterType = "path" });
            }

            [RequestParameter("userId", RequestParameterType.Path)]
            public string UserId { get; }
            public override string MethodName => "send";
            public override string HttpMethod => "POST";
            public override string RestPath => "gmail/v1/users/{userId}/messages/send";
            protected override object GetBody() => body;
        }
    }
}
