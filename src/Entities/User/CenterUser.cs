using System;
using System.Linq;
using MiniReader.Entities.Center;

namespace MiniReader.Entities.User
{
    /// <summary>
    /// The Center user as the app sees it, built from the 'Account' answer. The paid rights come
    /// from an active subscription only, so a signed-in user without one has none of them.
    /// </summary>
    public class CenterUser
    {
        private readonly AccountGetResponse _account;

        /// <summary>
        /// Signed in without account data means the sign-in worked but the account could not be
        /// fetched (yet).
        /// </summary>
        public CenterUser(bool signedIn, AccountGetResponse account)
        {
            SignedIn = signedIn;
            _account = signedIn ? account : null;
        }

        public bool SignedIn { get; }
        public bool HasValidData => _account != null;

        public int UserId => _account?.id ?? 0;
        public string LoginName => _account?.login;
        public string FullName => _account == null ? null : (_account.firstName + " " + _account.lastName).Trim();
        public string EmailAddress => _account?.email;
        public string OrganisationName => _account?.organisations?.FirstOrDefault()?.name;

        public bool HasActiveSubscription => _account?.subscription?.active == true;
        public bool TrialSubscriptionAvailable => _account?.trialSubscriptionAvailable == true;
        public Subscription ActiveSubscription => HasActiveSubscription ? new Subscription(_account.subscription) : null;

        /// <summary>
        /// Online results are a feature of the subscription type; the other rights come with any
        /// active subscription.
        /// </summary>
        public bool MayUploadResults => HasActiveSubscription && _account.subscription.subscriptionType?.featuresOnlineResults == true;
        public bool MayDownloadCourseData => HasActiveSubscription;
        public bool MaySynchronizeCompetitorDatabases => HasActiveSubscription;
        public bool MayUseCompetitorDatabases => HasActiveSubscription;

        public class Subscription
        {
            public Subscription(AccountGetResponse.Subscription subscription)
            {
                Name = subscription.subscriptionType?.prettyName;
                MaximumAthletes = subscription.subscriptionType?.featuresMaximumAthletes ?? 0;
                EndDate = subscription.endDate;
                AutoRenew = subscription.autoRenew;
            }

            public string Name { get; }
            public int MaximumAthletes { get; }
            public DateTime EndDate { get; }
            public bool AutoRenew { get; }
        }
    }
}
