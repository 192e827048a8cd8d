/*
 * A serializable user status enum whose only value is Active.
 */
namespace DeviceManager.WPF.Entities.User
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    [Serializable]
    public enum UserStatus
    {
        [EnumMember]
        Active
    }
}
