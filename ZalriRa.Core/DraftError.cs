/*
 * Defines the closed set of reasons a draft fails, each a nested subclass of one abstract
 * exception. Every case supplies a Title and an optional Detail for display. Its title, or for
 * Server the message it is given, also becomes the Exception message. Most cases use fixed
 * wording; Limit takes both lines from the account store's free-limit info, and Network uses the
 * reason it is given as the detail.
 */
namespace ZalriRa.Core;

/// <summary>Why a draft didn't come back. Each case carries its own user-facing wording,
/// so the caller decides how to show them without reparsing anything.</summary>
public abstract class DraftError : Exception
{
    public abstract string Title { get; }
    /// Optional second line; null when the title says it all.
    public abstract string? Detail { get; }

    /// <summary>
    /// The title also becomes Exception.Message, so logging the exception shows the same wording
    /// the user sees.
    /// </summary>
    protected DraftError(string title)
        : base(title)
    {
    }

    /// <summary>
    /// This is also what DraftGenerator's default Send throws.
    /// </summary>
    public sealed class SignedOut : DraftError
    {
        public SignedOut()
            : base("Sign in to reply") { }

        public override string Title => "Sign in to reply";
        public override string? Detail => "Your ZalriRa account writes the drafts.";
    }

    public sealed class Limit : DraftError
    {
        /// <summary>
        /// Title and Detail both come from this object, so the free-limit wording is decided where
        /// it is built, not here.
        /// </summary>
        public AccountStore.FreeLimit Info { get; }

        public Limit(AccountStore.FreeLimit info)
            : base(info.Title) =>
            Info = info;

        public override string Title => Info.Title;
        public override string? Detail => Info.Detail;
    }

    public sealed class Server : DraftError
    {
        readonly string _message;

        public Server(string message)
            : base(message) =>
            _message = message;

        /// <summary>
        /// The message is shown exactly as it was passed, with no second line.
        /// </summary>
        public override string Title => _message;
        public override string? Detail => null;
    }

    public sealed class Network : DraftError
    {
        readonly string _reason;

        public Network(string reason)
            : base("Couldn't reach the model provider") =>
            _reason = reason;

        public override string Title => "Couldn't reach the model provider";
        /// <summary>
        /// The fixed title stays the same for every network failure; whatever reason the caller
        /// passes becomes the second line.
        /// </summary>
        public override string Detail => _reason;
    }

    public sealed class Timeout : DraftError
    {
        public Timeout()
            : base("The model took too long to answer") { }

        public override string Title => "The model took too long to answer";
        public override string Detail => "Check your connection, then try again.";
    }

    public sealed class EmptyResponse : DraftError
    {
        public EmptyResponse()
            : base("The model returned an empty draft") { }

        public override string Title => "The model returned an empty draft";
        public override string Detail => "Try again, or say a little more about what you want to reply.";
    }
}
