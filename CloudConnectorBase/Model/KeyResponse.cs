/*
 * Shapes that the licensing API's JSON reply is deserialised into: KeyResponse wraps a single
 * KeyData record together with count, total and message fields.
 */
using System;

namespace CloudConnectorBase.Model
{
    [Serializable]
    public class KeyResponse
    {
        public KeyData data { get; set; }
        public int count { get; set; }
        public int total { get; set; }
        public string message { get; set; }
    }

    [Serializable]
    public class KeyData
    {
        /// <summary>
        /// The Guid and DateTime properties are non-nullable, so values missing from the reply keep
        /// their type defaults. Only ParentProductId can be null.
        /// </summary>
        public Guid Id { get; set; }
        public string KeyText { get; set; }
        public Guid AccountId { get; set; }
        public bool Used { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateModified { get; set; }
        public string MetaData { get; set; }
        public string Access { get; set; }
        public DateTime ExpiryDate { get; set; }
        public Guid? ParentProductId { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Company { get; set; }
    }

}
