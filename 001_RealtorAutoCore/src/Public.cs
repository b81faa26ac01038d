/*
 * Declares the shared set of kinds and states used to track publishing, sharing, cleanup and
 * verification work, plus a product name constant. There are no methods or shared state, only
 * enums and one constant. Every enum member has an explicit integer, so reordering members keeps
 * their numbers. An unset field of any of these enums holds zero, which is its first member.
 */
namespace RealtorAuto.Core {
    public enum ActionKind {
        Publish = 0,
        Share = 1,
        DeleteGroupPost = 2,
        DeleteListing = 3,
        VerifyImportedListing = 4,
    }

    /// <summary>
    /// An unset FieldAnswerState is 0, which reads as Unknown rather than as any given answer.
    /// </summary>
    public enum FieldAnswerState {
        Unknown = 0,
        Provided = 1,
        Yes = 2,
        No = 3,
        NotApplicable = 4,
    }

    public enum FieldPhotoPurpose {
        Advertisement = 0,
        Condition = 1,
        Document = 2,
        Internal = 3,
    }

    /// <summary>
    /// An unset IntentState holds 0, which is InFlight.
    /// </summary>
    public enum IntentState {
        InFlight = 0,
        Submitted = 1,
        Verified = 2,
        Pending = 3,
        Unknown = 4,
        ProvenAbsent = 5,
        Failed = 6,
        Sent = 7,
    }

    /// <summary>
    /// A default MembershipState is NotMember, its zero member.
    /// </summary>
    public enum MembershipState {
        NotMember = 0,
        Submitting = 1,
        Pending = 2,
        Joined = 3,
        NeedsManual = 4,
        Unknown = 5,
        Unavailable = 6,
    }

    public enum PortalCreationArea {
        Public = 0,
        Closed = 1,
        Stock = 2,
        Deal = 3,
    }

    /// <summary>
    /// CreationVerified is 6, after Cancelled. A new member needs an unused number, because C#
    /// allows two names with the same value and treats them as equal.
    /// </summary>
    public enum PortalDraftState {
        Prepared = 0,
        Confirmed = 1,
        Submitted = 2,
        NeedsReview = 3,
        ClosedVerified = 4,
        Cancelled = 5,
        CreationVerified = 6,
    }

    public enum PortalEntrustment {
        General = 0,
        Exclusive = 1,
    }

    public enum PortalRakuyaStepKind {
        Field = 0,
        RemoveHousing = 1,
        UploadHousing = 2,
        RemoveLayout = 3,
        UploadLayout = 4,
        Save = 5,
    }

    public enum PortalRakuyaStepState {
        Started = 0,
        Observed = 1,
        NeedsReview = 2,
    }

    public enum PortalSaveOperationState {
        Running = 0,
        NeedsReview = 1,
        Verified = 2,
    }

    /// <summary>
    /// Zero here is Verified, so a default PostState reads as Verified, not Unknown (2).
    /// </summary>
    public enum PostState {
        Verified = 0,
        Pending = 1,
        Unknown = 2,
        Deleted = 3,
        Rejected = 4,
        SellerAbsent = 5,
    }

    /// <summary>
    /// Name is a const, so its text is copied into each compiled assembly that reads it. Those
    /// assemblies only see a change after they are rebuilt.
    /// </summary>
    public static class ProductInfo {
        public const string Name = "貼文怪獸";
    }

    public enum PropertyKind {
        Sale = 0,
        Rental = 1,
    }

    public enum PropertyPortal {
        Sale591 = 0,
        Rakuya = 1,
    }

    public enum PropertyTemplate {
        SaleHome = 0,
        Townhouse = 1,
        Shop = 2,
        Land = 3,
        RentalHome = 4,
        RentalShop = 5,
    }

    public enum ShareReadbackIssue {
        TitleNotVisible = 0,
        ContentUnavailable = 1,
        IdentityNotUnique = 2,
        PermalinkUnavailable = 3,
        SourceUnconfirmed = 4,
        PreviousPost = 5,
        ReadInterrupted = 6,
        MemberPostNotVisible = 7,
        TimeNotConfirmed = 8,
    }

    public enum SocialContainerState {
        InProgress = 0,
        Finished = 1,
        Published = 2,
        Error = 3,
        Expired = 4,
    }

    /// <summary>
    /// A SocialJobState left at its default is Preview (0).
    /// </summary>
    public enum SocialJobState {
        Preview = 0,
        Confirmed = 1,
        Preparing = 2,
        WaitingForMedia = 3,
        Submitted = 4,
        Verified = 5,
        Unknown = 6,
        Failed = 7,
        Cancelled = 8,
    }

    public enum SocialPlatform {
        Instagram = 0,
        Threads = 1,
    }

    public enum TimelineActionKind {
        Publish = 0,
        MoveToTrash = 1,
        DeletePermanently = 2,
    }

    /// <summary>
    /// An unset WorkQueue value is All (0).
    /// </summary>
    public enum WorkQueue {
        All = 0,
        Scheduled = 1,
        Cleanup = 2,
    }
}
