/*
 * Holds the account data returned by the Account endpoint as plain settable properties. Nested
 * types describe the user's organisations and the current subscription, whose type carries price,
 * period, an athlete limit and trial flags. It has no logic, so each property only stores what a
 * caller or deserializer assigns.
 */
using System;

namespace MiniReader.Entities.Center
{
    /// <summary>
    /// File model of the 'Account' endpoint.
    /// </summary>
    public class AccountGetResponse
    {
        public int id { get; set; }
        public string login { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string email { get; set; }
        public string language { get; set; }
        /// <summary>
        /// Stays null unless assigned, so callers must check it before iterating.
        /// </summary>
        public Organisation[] organisations { get; set; }
        public Subscription subscription { get; set; }
        public bool trialSubscriptionAvailable { get; set; }
        public string apiKey { get; set; }
        public bool enablePreviewFeatures { get; set; }

        public class Organisation
        {
            public int id { get; set; }
            public string name { get; set; }
            public string slug { get; set; }
        }

        public class Subscription
        {
            public SubscriptionType subscriptionType { get; set; }
            /// <summary>
            /// No time zone conversion happens here, so these dates keep whatever Kind the producer
            /// gave them.
            /// </summary>
            public DateTime startDate { get; set; }
            public DateTime endDate { get; set; }
            public bool activated { get; set; }
            public bool autoRenew { get; set; }
            public bool active { get; set; }

            public class SubscriptionType
            {
                public int id { get; set; }
                public string name { get; set; }
                public string prettyName { get; set; }
                public int period { get; set; }
                /// <summary>
                /// Stored as a double, so amounts may not be exact decimal values.
                /// </summary>
                public double price { get; set; }
                public int featuresMaximumAthletes { get; set; }
                public bool featuresOnlineResults { get; set; }
                public bool isTrial { get; set; }
                public int renewTo { get; set; }
            }
        }
    }
}
