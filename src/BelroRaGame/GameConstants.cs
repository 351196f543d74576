namespace Oxide.Plugins.BelroRaGame
{
    using Oxide.Plugins.BelroRaCore;

    /// <summary>
    /// Words the bug window is built from: element ids, the action words a click sends back,
    /// the button commands, tab ids, report statuses and message senders.
    /// </summary>
    public static class EvlatiaTokens
    {
        // The chat command word: "/bug ..." (the core's usage lines name "/bug").
        public const string CmdBugs = "bug";

        // The CUI layer the window's root is parented to.
        public const string UiLayer = "Overlay";

        // Element ids, in the same family as GameBugs' own pane names.
        public const string BugHeader = "evlatia.bug.header";
        public const string BugThread = "evlatia.bug.thread";
        public const string BugDraft = "evlatia.bug.draft";
        public const string BugText = "evlatia.bug.text";
        public const string BugReply = "evlatia.bug.reply";
        public const string BugReplyText = "evlatia.bug.replytext";
        public const string BugProgress = "evlatia.bug.progress";

        // Offsets of the 720 x 540 window around the screen centre.
        public const string BugWindowMin = "-360 -270";
        public const string BugWindowMax = "360 270";

        // Tab ids, sent back after the tab action word.
        public const string BugTabNew = "new";
        public const string BugTabYour = "your";

        // Action words: the first word after the bugui command. Lower case, because
        // GameBugs.OnConsole lower-cases the word before comparing.
        public const string ActClose = "close";
        public const string ActTab = "tab";
        public const string ActCat = "cat";
        public const string ActText = "text";
        public const string ActSubmit = "submit";
        public const string ActRead = "read";
        public const string ActBack = "back";
        public const string ActReply = "reply";
        public const string ActAnswer = "answer";

        // Button and input commands: "evlatia.bugui <action> [argument]". Cat and read get the
        // index or report id appended, so they end in a space; an input field's command gets the
        // typed text appended by the client.
        public const string BugCmdClose = GameBugs.UiCommand + " " + ActClose;
        public const string BugCmdTabNew = GameBugs.UiCommand + " " + ActTab + " " + BugTabNew;
        public const string BugCmdTabYour = GameBugs.UiCommand + " " + ActTab + " " + BugTabYour;
        public const string BugCmdCat = GameBugs.UiCommand + " " + ActCat + " ";
        public const string BugCmdText = GameBugs.UiCommand + " " + ActText;
        public const string BugCmdSubmit = GameBugs.UiCommand + " " + ActSubmit;
        public const string BugCmdRead = GameBugs.UiCommand + " " + ActRead + " ";
        public const string BugCmdBack = GameBugs.UiCommand + " " + ActBack;
        public const string BugCmdReply = GameBugs.UiCommand + " " + ActReply;
        public const string BugCmdAnswer = GameBugs.UiCommand + " " + ActAnswer;

        // Report statuses as the core stores them.
        public const string BugReceived = BugStatuses.Open;
        public const string BugResolved = BugStatuses.Fixed;
        public const string BugRejected = BugStatuses.WontFix;
        public const string BugPublished = "published";

        // Message senders as the core stores them.
        public const string BugFromYou = BugMessageKind.Player;
        public static readonly string BugFromAdmin = BugMessageKind.Admin;

        // Put before the age of a list row that has unseen news.
        public const string BugsNewsMarker = "\u2022 ";
    }

    /// <summary>
    /// Player-facing text of the bug window and the bug chat lines.
    /// </summary>
    public static class EvlatiaLang
    {
        // Chat prefix, shown in the error colour.
        public const string Prefix = "[Bugs]";
        public const string BugsClosed = "Bug reports are closed right now.";

        // Where-labels for Host.Fail.
        public const string WhereBugs = "bugs";
        public const string WhereBugUi = "bug_ui";

        public const string BugsTitle = "Report a bug";
        public const string BugsTabNew = "New report";
        public const string BugsTabYour = "Your reports";
        public const string ActionClose = "Close";
        public const string ActionSubmit = "Submit report";
        public const string ActionAnswer = "Reply";
        public const string ActionBack = "Back";

        public const string BugsCategoryHeading = "CATEGORY";
        public const string BugsTextHeading = "DESCRIPTION";

        // Counter: "<min> to <max> characters" while empty, "<n> / <max>" once typing, with
        // " - at least <min> characters" added while below the minimum.
        public const string BugsRangeTo = " to ";
        public const string BugsRangeTail = " characters";
        public const string BugsCountSeparator = " / ";
        public const string BugsMinimumLead = " - at least ";
        public const string BugsMinimumTail = " characters";

        public const string BugThanksLead = "Thanks! Report #";
        public const string BugThanksTail = " was sent. Follow it under Your reports.";

        public const string YourReports = "YOUR REPORTS";
        public const string NoReports = "You have not sent any reports yet.";
        public const string ReportHint = "Use the New report tab to tell us about a problem.";
        public const string BugReportNo = "#";
        public const string LabelSeparator = " \u00b7 ";
        public const string BugsMoreLead = "... and ";
        public const string MoreOnFile = " more on file";

        // Ages: "just now", "5 min ago", "3h ago", "2d ago".
        public const string BugsJustNow = "just now";
        public const string BugsMinutesAgo = " min ago";
        public const string BugsHoursAgoShort = "h ago";
        public const string BugsDaysAgoShort = "d ago";

        // Thread: "You · 2h ago" over a bubble; a staff note reads "(Staff: text · 2h ago)".
        public const string BugYouLabel = "You";
        public const string BugAuthorLabel = "Server";
        public const string NoteSeparator = " \u00b7 ";
        public const string ReportNoteFromStaff = "(Staff: ";
        public const string NoteClose = ")";
        public const string ReportRejectedHint = "This report was closed without a fix and takes no more replies.";
    }

    /// <summary>
    /// Text styles of the bug window. Body, Compact, Display and Mono are text anchors for the
    /// align slot of a CUI text; Error opens a rich-text colour (the window's error colour).
    /// </summary>
    public static class EvlatiaTheme
    {
        public const string Display = "MiddleLeft";
        public const string Mono = "MiddleRight";
        public const string Compact = "MiddleCenter";
        public const string Body = "UpperLeft";
        public const string Error = "<color=#E2734F>";
    }

    /// <summary>
    /// CUI component type names.
    /// </summary>
    public static class UiElement
    {
        public const string Panel = "UnityEngine.UI.Image";
        public const string CursorEnabled = "NeedsCursor";
        public const string KeyboardEnabled = "NeedsKeyboard";
        public const string RectTransform = "RectTransform";
    }
}
