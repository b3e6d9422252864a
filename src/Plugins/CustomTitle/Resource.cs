using System;
using Finkit.ManicTime.Shared.DocumentBasedTracking.DocumentRetreivers;

namespace Plugins.CustomTitle
{
    internal static class Resource
    {
        /// <summary>
        /// Taken from the shared constant so the rules reader treats these lines as comments.
        /// </summary>
        private const string Comment = Constants.LineStartingWithTextMeaningLineIsComment;

        /// <summary>
        /// The text of a new CustomTitle.txt: comment lines only, saying what each column of a rule is.
        /// </summary>
        public static readonly string DefaultRules = string.Join(Environment.NewLine,
            Comment + " Custom title rules: one rule a line, its columns separated by a tab.",
            Comment + " 1. process name, for example chrome",
            Comment + " 2. group pattern: a regular expression on the window title; its first non-blank capture is the group",
            Comment + " 3. document pattern (optional): a regular expression on the window title; its first non-blank capture is the document; without it the document is the group",
            Comment + " 4. group replacement (optional): the group is the title with each match of the group pattern replaced by this, $1 being the first capture",
            Comment + " 5. document replacement (optional): the same for the document pattern",
            Comment + " Lines starting with " + Comment + " are comments.") + Environment.NewLine;
    }
}
