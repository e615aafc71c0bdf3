/*
 * Handles polymorphic operation metadata using the "@type" discriminator, and supports only the
 * device-command type. On read, an object whose "@type" equals CommandType is passed to
 * ReadCommand. ReadCommand picks the concrete command class from the object's own "type" field. On
 * write, a DeviceCommand is serialized and the same "@type" value is appended, so the output can
 * be read back by this converter.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miletia.AndroidDevicesManagement.gapi.models.commands;
using Miletia.AndroidDevicesManagement.gapi.models.operations;

namespace Miletia.AndroidDevicesManagement.gapi.models
{
    public class MetadataConverter : JsonConverter<IOperationMetadata>
    {
        private const string CommandType = "type.googleapis.com/google.android.devicemanagement.v1.Command";
        
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void WriteJson(JsonWriter writer, IOperationMetadata value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            // Only DeviceCommand instances can be written; any other metadata implementation
            // throws NotSupportedException.
            if (value is DeviceCommand command)
            {
                var typeProperty = JValue.CreateString(CommandType);
                var commandObj = JObject.FromObject(command, serializer);
                // "@type" is added after the serialized fields, so it appears last in the written
                // object.
                commandObj.Add("@type", typeProperty);
                // Unlike MapConverter, no converters are passed to WriteTo here.
                commandObj.WriteTo(writer);
                return;
            }
            throw new NotSupportedException();
        }

        public override IOperationMetadata ReadJson(
            JsonReader reader,
            Type objectType,
            IOperationMetadata existingValue,
            bool hasExistingValue,
            JsonSerializer serializer)
        {
            var jToken = JToken.ReadFrom(reader);
            switch (jToken.Type)
            {
                case JTokenType.Object:
                    // "@type" must be present and a string. A missing or non-string value gives
                    // the domain exception, while an unknown type string gives
                    // NotSupportedException naming it.
                    if (jToken["@type"] is JValue jValue && jValue.Value is String type)
                    {
                        // The comparison is exact and case-sensitive.
                        if (String.Equals(type, CommandType))
                        {
                            return ReadCommand(jToken, serializer);
                        }
                        throw new NotSupportedException($"{type} metadata is not yet supported");
                    }
                    throw new AndroidDevicesManagementException("Read value is not a valid metadata");
                case JTokenType.Null:
                    return null;
                default:
                    throw new NotSupportedException();
            }
        }
        
        private IOperationMetadata ReadCommand(JToken jToken, JsonSerializer serializer)
        {
            // "type" (without "@") names the command kind and is distinct from the "@type"
            // discriminator checked by the caller.
            if (!(jToken["type"] is JValue typeProperty))
            {
                throw new AndroidDevicesManagementException("Read value is not a valid command");
            }
            // The enum is read through the serializer, so any enum converter it carries decides
            // which strings map to which CommandType.
            var commandType = typeProperty.ToObject<commands.CommandType>(serializer);
            switch (commandType)
            {
                case commands.CommandType.Lock:
                    return jToken.ToObject<LockDeviceCommand>(serializer);
                case commands.CommandType.ResetPassword:
                    return jToken.ToObject<ResetPasswordDeviceCommand>(serializer);
                case commands.CommandType.Reboot:
                    return jToken.ToObject<RebootDeviceCommand>(serializer);
                case commands.CommandType.RelinquishOwnership:
                    return jToken.ToObject<RelinquishOwnershipDeviceCommand>(serializer);
                case commands.CommandType.ClearAppData:
                    // ClearAppData maps to the class named ClearAppsDataDeviceCommand.
                    return jToken.ToObject<ClearAppsDataDeviceCommand>(serializer);
                case commands.CommandType.StartLostMode:
                    return jToken.ToObject<StartLostModeDeviceCommand>(serializer);
                case commands.CommandType.StopLostMode:
                    return jToken.ToObject<StopLostModeDeviceCommand>(serializer);
            }
            // CommandType values without a case above end here.
            throw new NotSupportedException($"{commandType} command is not yet supported");
        }
    }
}
