/*
 * Lists the results of a password change; None is the default zero value, and [EnumMember] lets
 * data contract serialisation carry each value by name.
 */
namespace DeviceManager.WPF.Entities.PasswordChangeResult
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    [Serializable]
    public enum PasswordChangeResult
    {
        [EnumMember]
        None,
        [EnumMember]
        Success,
        [EnumMember]
        InvalidCurrentPassword
    }
}
