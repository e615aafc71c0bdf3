/*
 * Works out the MQTT username, encrypted password, client id and topic roots from stored values,
 * in local or remote mode, and builds an MqttInfo from them. Resolve reads every value through the
 * read callback, lets ResolveLocal or ResolveRemote choose the identity, validates the username as
 * one topic level and then creates credentials. All writes and audit lines are collected in a
 * Resolution and flushed only by Complete at the very end, so any exception thrown earlier leaves
 * storage untouched. Two version markers record that the unversioned-data migration and the local
 * password creation have taken place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Miletia.Common;
using Miletia.Common.Actions;
using Miletia.Common.Utils;

namespace Miletia.ManagerMqtt
{
   /// <summary>
   /// Raised when an existing MQTT identity cannot be established safely.
   /// </summary>
   [Serializable]
   internal sealed class MqttIdentityConfigurationException : InvalidOperationException
   {
      internal MqttIdentityConfigurationException(string message) : base(message)
      {
      }

      /// <summary>
      /// Deserialization constructor that follows the pattern for [Serializable] exceptions.
      /// </summary>
      private MqttIdentityConfigurationException(
         System.Runtime.Serialization.SerializationInfo info,
         System.Runtime.Serialization.StreamingContext context) : base(info, context)
      {
      }
   }

   /// <summary>
   /// Resolves and migrates the scoped MQTT identity transactionally.
   /// </summary>
   internal static class MqttIdentityResolver
   {
      /// <summary>
      /// A blank value means unversioned data that still needs migration, CurrentVersion means
      /// migrated, and any other value makes Resolve throw.
      /// </summary>
      internal const string VersionKey = "MQTT.IDENTITY.VERSION";
      /// <summary>
      /// Same rule as VersionKey, for local mode only; once this marker is set, a missing local
      /// password is an error instead of being generated again.
      /// </summary>
      internal const string LocalPasswordInitializedKey = "MQTT.LOCAL.PASSWORD.INITIALIZED";
      private const string CurrentVersion = "1";
      private const string UsernameKey = "MQTT.USERNAME";
      private const string PasswordKey = "MQTT.PASSWORD";

      /// <summary>
      /// Resolves the identity before the broker and agents can read it.
      /// </summary>
      internal static MqttInfo Resolve(
         bool isLocal,
         Func<string, string> read,
         Action<string, string> save,
         string brokerUsername,
         string brokerEncryptedPassword,
         Action<string> audit)
      {
         if (read == null) throw new ArgumentNullException(nameof(read));
         if (save == null) throw new ArgumentNullException(nameof(save));
         if (audit == null) throw new ArgumentNullException(nameof(audit));
         var resolution = new Resolution(read, save, audit);
         string version = read(VersionKey);
         // Unknown versions are rejected rather than rewritten: "2" throws, while a blank value or
         // "1" goes on.
         if (string.IsNullOrWhiteSpace(version) == false && version != CurrentVersion)
         {
            throw new MqttIdentityConfigurationException("Unsupported MQTT identity version.");
         }
         // Migrated decides whether the legacy manager_id is consulted and whether VersionKey gets
         // written.
         resolution.Migrated = version == CurrentVersion;
         resolution.PreviousUsername = read(UsernameKey);
         // PreviousUsername is kept so that the username is staged for saving only when it
         // actually changes.
         resolution.Username = resolution.PreviousUsername;
         resolution.EncryptedPassword = read(PasswordKey);
         if (isLocal)
         {
            string localPasswordInitialized = read(LocalPasswordInitializedKey);
            if (string.IsNullOrWhiteSpace(localPasswordInitialized) == false &&
               localPasswordInitialized != CurrentVersion)
            {
               throw new MqttIdentityConfigurationException(
                  "Unsupported local MQTT password initialization version.");
            }
            resolution.LocalPasswordInitialized = localPasswordInitialized == CurrentVersion;
            ResolveLocal(resolution);
         }
         else
         {
            // Broker values are trimmed, so a whitespace-only value counts as not configured.
            ResolveRemote(
               resolution,
               brokerUsername?.Trim(),
               brokerEncryptedPassword?.Trim());
         }

         // Validation runs before any topic is built, so a null or malformed username throws here
         // with no writes done.
         ValidateUsername(resolution.Username);
         MqttCredentials credentials = CreateCredentials(resolution, isLocal);
         // For example, username "u1" gives client id "u1", manager root
         // "managers/<ProductName>/u1" and agent root "<ProductName>/u1".
         string root = OemConfiguration.ProductName + "/" + resolution.Username;
         var mqttInfo = new MqttInfo(credentials)
         {
            MqttClientId = resolution.Username,
            MqttRootTopic = "managers/" + root,
            MqttRootTopicForAgents = root,
         };

         if (resolution.PreviousUsername != resolution.Username)
         {
            resolution.Changes[UsernameKey] = resolution.Username;
         }
         // The version marker is written on the first successful run, together with any migrated
         // values.
         if (resolution.Migrated == false) resolution.Changes[VersionKey] = CurrentVersion;
         if (isLocal && resolution.LocalPasswordInitialized == false)
         {
            resolution.Changes[LocalPasswordInitializedKey] = CurrentVersion;
         }
         // Values are JSON-encoded, so null shows as null and quotes or special characters are
         // escaped in the audit line; migration=true means this run performed the migration.
         resolution.Messages.Add(
            $"MQTT identity resolved; mode={(isLocal ? "local" : "remote")}; source={resolution.Source}; " +
            $"username={JsonConvert.SerializeObject(resolution.Username)}; " +
            $"clientId={JsonConvert.SerializeObject(mqttInfo.MqttClientId)}; " +
            $"root={JsonConvert.SerializeObject(mqttInfo.MqttRootTopic)}; " +
            $"migration={resolution.Migrated == false}; changes={resolution.Changes.Count}");
         // Writes happen only here, after every check above has passed.
         resolution.Complete();
         return mqttInfo;
      }

      /// <summary>
      /// Establishes or explicitly migrates the loopback identity.
      /// </summary>
      private static void ResolveLocal(Resolution resolution)
      {
         resolution.Source = "database";
         // Only unversioned data looks at manager_id; once migrated, the stored username is kept
         // as it is.
         if (resolution.Migrated == false)
         {
            string legacyUsername = ReadLegacyTopicIdentity(resolution);
            if (legacyUsername != null)
            {
               // The legacy id takes precedence over the stored username so that the existing
               // topic root is kept.
               resolution.Username = legacyUsername;
               resolution.Source = "legacy-local-topics";
               if (string.Equals(
                  resolution.PreviousUsername,
                  legacyUsername,
                  StringComparison.Ordinal) == false)
               {
                  resolution.Messages.Add(
                     "Local MQTT identity migration preserves existing topics; " +
                     $"previousUsername={JsonConvert.SerializeObject(resolution.PreviousUsername)}; " +
                     $"username={JsonConvert.SerializeObject(legacyUsername)}");
               }
            }
         }

         // A missing password is created only while the initialization marker is unset; after that
         // it is an error.
         if (string.IsNullOrWhiteSpace(resolution.EncryptedPassword))
         {
            // This branch is transactional initialization, not a fallback for
            // bad persisted data. After the unversioned-database migration,
            // the local password is intentionally durable.
            if (resolution.LocalPasswordInitialized)
            {
               throw new MqttIdentityConfigurationException(
                  "The established local MQTT password is missing.");
            }
            // A new random password is made from a GUID string, then encrypted and staged;
            // CreateCredentials later decrypts it again.
            resolution.EncryptedPassword = Utils.EncryptString(Guid.NewGuid().ToString());
            resolution.Changes[PasswordKey] = resolution.EncryptedPassword;
            resolution.Messages.Add("Initialized the local MQTT password");
         }
      }

      /// <summary>
      /// Resolves IIS-owned remote credentials without changing Agent trust.
      /// </summary>
      private static void ResolveRemote(
         Resolution resolution,
         string brokerUsername,
         string brokerEncryptedPassword)
      {
         resolution.Source = "database";
         // Either value is enough; a username alone with a blank password still leads to the
         // decrypt attempt.
         bool brokerCredentialsAreConfigured =
            string.IsNullOrWhiteSpace(brokerUsername) == false ||
            string.IsNullOrWhiteSpace(brokerEncryptedPassword) == false;
         // Broker values replace the database ones only if the broker password decrypts; the
         // database username is kept when the broker username is blank.
         if (brokerCredentialsAreConfigured &&
            Utils.TryDecryptString(brokerEncryptedPassword, out string brokerPassword))
         {
            if (string.IsNullOrWhiteSpace(brokerUsername) == false)
            {
               resolution.Username = brokerUsername;
            }
            resolution.Source = "IIS/database";
            resolution.StageIfChanged(
               PasswordKey,
               resolution.EncryptedPassword,
               brokerEncryptedPassword);
            // The password is staged only when it differs; a changed username is staged later
            // through the PreviousUsername comparison.
            resolution.EncryptedPassword = brokerEncryptedPassword;
         }
         else if (brokerCredentialsAreConfigured)
         {
            resolution.Messages.Add(
               "IIS MQTT password cannot be decrypted; retaining the database credentials");
         }

         // Legacy handling runs only before migration.
         if (resolution.Migrated) return;
         string legacyUsername = ReadLegacyTopicIdentity(resolution);
         // Falls back to the legacy id only when no username was found; a null result here makes
         // ValidateUsername throw.
         if (string.IsNullOrWhiteSpace(resolution.Username))
         {
            resolution.Username = legacyUsername;
            resolution.Source = "legacy-remote-identity";
         }
         // No message when there is no legacy id or it equals the chosen username; otherwise the
         // root moves, and the audit line shows both roots.
         if (legacyUsername == null || legacyUsername == resolution.Username) return;
         resolution.Messages.Add(
            "Remote MQTT topic migration; " +
            $"previousRoot={JsonConvert.SerializeObject("managers/" + OemConfiguration.ProductName + "/" + legacyUsername)}; " +
            $"newRoot={JsonConvert.SerializeObject("managers/" + OemConfiguration.ProductName + "/" + resolution.Username)}; " +
            "existing agents must refresh their MQTT configuration");
      }

      /// <summary>
      /// Reads only a genuine, non-empty predecessor topic identity.
      /// </summary>
      private static string ReadLegacyTopicIdentity(Resolution resolution)
      {
         // Non-GUID text and Guid.Empty both give null; a valid id comes back in lowercase
         // hyphenated form, however it was stored.
         return Guid.TryParse(resolution.Read("manager_id"), out Guid legacyManagerId) &&
            legacyManagerId != Guid.Empty
            ? legacyManagerId.ToString()
            : null;
      }

      /// <summary>
      /// Creates broker credentials without exposing decrypted data by default.
      /// </summary>
      private static MqttCredentials CreateCredentials(Resolution resolution, bool isLocal)
      {
         // Decrypts the final password, whether it was stored earlier or staged during this run.
         bool brokerPasswordCanBeDecrypted = Utils.TryDecryptString(
            resolution.EncryptedPassword,
            out string decryptedBrokerPassword);
         // Local mode needs a usable password because this code generates it; remote mode goes on
         // with an undecryptable one.
         if (isLocal && (brokerPasswordCanBeDecrypted == false ||
            string.IsNullOrWhiteSpace(decryptedBrokerPassword)))
         {
            throw new MqttIdentityConfigurationException("The local MQTT password is invalid.");
         }
         if (brokerPasswordCanBeDecrypted == false)
         {
            resolution.Messages.Add(
               "Stored MQTT password cannot be decrypted; the stored value is preserved");
         }

         // Password is null when decryption fails or gives blank text; only decryption failure
         // sets IsPasswordInvalid.
         return new MqttCredentials
         {
            User = resolution.Username,
            Password = brokerPasswordCanBeDecrypted &&
               string.IsNullOrWhiteSpace(decryptedBrokerPassword) == false
               ? decryptedBrokerPassword
               : null,
            IsPasswordInvalid = brokerPasswordCanBeDecrypted == false
         };
      }

      /// <summary>
      /// Validates one MQTT path level without encoding or sanitizing it.
      /// </summary>
      private static void ValidateUsername(string username)
      {
         // '/' separates topic levels, and '+' and '#' are MQTT wildcards, so values such as "a/b"
         // or "site#1" cannot form a single level and are rejected.
         if (string.IsNullOrWhiteSpace(username) || username.IndexOfAny(new[] { '/', '+', '#' }) >= 0)
         {
            throw new MqttIdentityConfigurationException(
               "MQTT username is missing or cannot be used as one topic level.");
         }
         // Control characters are rejected separately from the topic characters above.
         if (username.Any(char.IsControl))
         {
            throw new MqttIdentityConfigurationException(
               "MQTT username contains a control character.");
         }
      }

      /// <summary>
      /// Buffers all writes until the new identity is fully and safely resolved.
      /// </summary>
      private sealed class Resolution
      {
         private readonly Action<string, string> _save;
         private readonly Action<string> _audit;
         internal readonly Func<string, string> Read;
         /// <summary>
         /// Keyed by storage key, so staging the same key twice keeps only the last value.
         /// </summary>
         internal readonly Dictionary<string, string> Changes =
            new Dictionary<string, string>(StringComparer.Ordinal);
         internal readonly List<string> Messages = new List<string>();
         internal bool Migrated;
         internal bool LocalPasswordInitialized;
         internal string PreviousUsername;
         internal string Username;
         internal string EncryptedPassword;
         internal string Source;

         internal Resolution(
            Func<string, string> read,
            Action<string, string> save,
            Action<string> audit)
         {
            Read = read;
            _save = save;
            _audit = audit;
         }

         /// <summary>
         /// Compared ordinally, so a change in letter case alone is still staged.
         /// </summary>
         internal void StageIfChanged(string key, string previous, string value)
         {
            if (string.Equals(previous, value, StringComparison.Ordinal) == false)
            {
               Changes[key] = value;
            }
         }

         /// <summary>
         /// Called by Resolve as its last step; it saves every staged change before writing any
         /// audit message.
         /// </summary>
         internal void Complete()
         {
            foreach (KeyValuePair<string, string> change in Changes)
            {
               _save(change.Key, change.Value);
            }
            foreach (string message in Messages)
            {
               _audit(message);
            }
         }
      }
   }
}
