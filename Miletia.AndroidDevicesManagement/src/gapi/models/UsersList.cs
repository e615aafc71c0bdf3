/*
 * One page of users: the "users" array is bound to the protected Models property and exposed
 * read-only as Users.
 */
using System;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models
{
    [Serializable]
    internal class UsersList : ModelsList<User>
    {
        [JsonProperty(PropertyName = "users")]
        protected override User[] Models { get; set; }

        public User[] Users
        {
            get { return Models; }
        }
    }
}
