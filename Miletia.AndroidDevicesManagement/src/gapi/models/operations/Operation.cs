using Google.Apis.Requests;
using Newtonsoft.Json;
using System;

namespace Miletia.AndroidDevicesManagement.gapi.models.operations
{
    /// This resource represents a long-running operation that is the result of a network API call.
    [Serializable]
    public class Operation
    {
        /// The server-assigned name, which is only unique within the same service that
        /// originally returns it. If you use the default HTTP mapping, the name should have
        /// the format of operations/some/unique/name.
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// Service-specific metadata associated with the operation. It typically contains
        /// progress information and common metadata such as create time. Some services might
        /// not provide such metadata. Any method that returns a long-running operation should
        /// document the metadata type, if any.
        [JsonProperty(PropertyName = "metadata")]
        [JsonConverter(typeof(MetadataConverter))]
        public IOperationMetadata Metadata { get; set; }

        /// If the value is false, it means the operation is still in progress. If true, the
        /// operation is completed, and either error or response is available.
        [JsonProperty(PropertyName = "done")]
        public bool Done { get; set; }

        /// The error result of the operation in case of failure or cancellation.
        [JsonProperty(PropertyName = "error")]
        public Status Error { get; set; }

        /// The normal response of the operation in case of success. If the original method
        /// returns no data on success, such as Delete, the response is google.protobuf.Empty.
        /// If the original method is standard Get/Create/Update, the response should be the
        /// resource. For other methods, the response should have the type XxxResponse, where
        /// Xxx is the original method name. For example, if the original method name is
        /// TakeSnapshot(), the inferred response type is TakeSnapshotResponse.
        [JsonProperty(PropertyName = "response")]
        public object Response { get; set; }
    }

    /// The error status of an operation.
    [Serializable]
    public class Status
    {
        /// The status code, which should be an enum value of google.rpc.Code.
        [JsonProperty(PropertyName = "code")]
        public RpcCode Code { get; set; }

        /// A developer-facing error message, which should be in English. Any user-facing error
        /// message should be localized and sent in the google.rpc.Status.details field, or
        /// localized by the client.
        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }

        /// A list of messages that carry the error details. There is a common set of message
        /// types for APIs to use.
        [JsonProperty(PropertyName = "details")]
        public object[] Details { get; set; }
    }

}
