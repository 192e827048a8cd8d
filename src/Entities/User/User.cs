/*
 * Describes a user account; Login builds it from the portal's JSON reply with Json.NET and passes
 * it to the session callback. Each property wraps a private field, so fields missing from the
 * reply keep the defaults set here. Login accepts a user only when IsLoggedOn is true and UserID
 * is positive.
 */
namespace DeviceManager.WPF.Entities.User
{
    using System;
    using System.Runtime.Serialization;
    using DeviceManager.WPF.Entities.Company;

    [DataContract]
    [Serializable]
    public class User
    {
        private string _FirstName;
        private string _LastName;
        /// <summary>
        /// Defaults to 0, which Login treats as a failed login.
        /// </summary>
        private int _UserID;
        private int _CompanyID;
        private string _Password = string.Empty;
        /// <summary>
        /// DateTime.Now is read when each instance is created, so a reply without ExpiryDate leaves
        /// the creation time rather than a fixed date.
        /// </summary>
        private DateTime _ExpiryDate = DateTime.Now;
        private string _EmailAddress = string.Empty;
        private UserStatus _UserStatus = UserStatus.Active;
        /// <summary>
        /// Defaults to false, so a reply without this member is treated as a failed login.
        /// </summary>
        private bool _IsLoggedOn;
        private Company _Company;
        /// <summary>
        /// Guid.Empty remains when the reply carries no token.
        /// </summary>
        private Guid _SecurityToken = Guid.Empty;
        private short _UserTypeID;

        [DataMember]
        public string FirstName
        {
            get { return _FirstName; }
            set { _FirstName = value; }
        }

        [DataMember]
        public string LastName
        {
            get { return _LastName; }
            set { _LastName = value; }
        }

        [DataMember]
        public int CompanyID
        {
            get { return _CompanyID; }
            set { _CompanyID = value; }
        }
    
        [DataMember]
        public UserStatus UserStatus
        {
            get { return _UserStatus; }
            set { _UserStatus = value; }
        }

        [DataMember]
        public string Password
        {
            get { return _Password; }
            set { _Password = value; }
        }

        [DataMember]
        public DateTime ExpiryDate
        {
            get { return _ExpiryDate; }
            set { _ExpiryDate = value; }
        }

        [DataMember]
        public string EmailAddress
        {
            get { return _EmailAddress; }
            set { _EmailAddress = value; }
        }

        [DataMember]
        public int UserID
        {
            get { return _UserID; }
            set { _UserID = value; }
        }

        [DataMember]
        public bool IsLoggedOn
        {
            get { return _IsLoggedOn; }
            set { _IsLoggedOn = value; }
        }

        [DataMember]
        public Company Company
        {
            get { return _Company; }
            set { _Company = value; }
        }

        [DataMember]
        public Guid SecurityToken
        {
            get { return _SecurityToken; }
            set { _SecurityToken = value; }
        }

        [DataMember]
        public short UserTypeID
        {
            get { return _UserTypeID; }
            set { _UserTypeID = value; }
        }
    }
}
