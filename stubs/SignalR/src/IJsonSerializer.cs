// Replacement for the pre-1.0 SignalR API (not served here): the JSON serializer contract that
// Miletia.Async.CustomJsonNetSerializer implements and HubDispatcher uses for client messages.
using System;

namespace SignalR
{
    public interface IJsonSerializer
    {
        string Stringify(object obj);

        object Parse(string json);

        object Parse(string json, Type targetType);

        T Parse<T>(string json);
    }
}
