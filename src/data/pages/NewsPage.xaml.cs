/*
 * Fetches the latest commits of one GitHub branch and shows them as cards through the bound
 * NewsItems collection. The constructor makes the page its own DataContext and publishes itself in
 * ContentHandler.NewsPageREF. The public LoadNewsAsync downloads the commits through
 * ContentHandler's shared HttpClient and passes each one through BuildNewsCard. That method takes
 * the first non-blank message line as the title, classifies it by keywords, picks badge brushes
 * for the category, and builds the preview and date texts. An empty result or any failure replaces
 * the list with a single placeholder or error card. A card's button opens its commit URL with the
 * system's default handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorlaNix.data.pages {
    public partial class NewsPage : Page {
        private const string RepoOwner = "example-dev";
        private const string RepoName = "Elvanix-JTL";
        private const string RepoBranch = "live";
        /// <summary>
        /// Sent as per_page, so one request returns at most 25 commits; no further pages are
        /// requested.
        /// </summary>
        private const int CommitLimit = 25;

        /// <summary>
        /// Built once from the constants above; the sha query parameter selects the branch whose
        /// history is listed.
        /// </summary>
        private static readonly string CommitsUrl =
            $"https://api.github.com/repos/{RepoOwner}/{RepoName}/commits?sha={RepoBranch}&per_page={CommitLimit}";

        /// <summary>
        /// Lets JSON keys bind to the nested classes' properties regardless of letter case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Getter-only, so the view stays bound to one collection. Its change notifications update
        /// the view as cards are cleared and added.
        /// </summary>
        public ObservableCollection<CommitNewsCard> NewsItems { get; } = new ObservableCollection<CommitNewsCard>();

        public NewsPage() {
            InitializeComponent();
            // Bindings resolve against the page itself, which is how NewsItems is reachable by
            // name.
            DataContext = this;

            ContentHandler.NewsPageREF = this;
        }

        /// <summary>
        /// async void, so a caller cannot await it or observe its errors. The whole body sits
        /// inside the try, so any failure becomes an error card instead of escaping. Continuations
        /// resume on the calling context, so a call from the UI thread changes NewsItems on that
        /// thread.
        /// </summary>
        public async void LoadNewsAsync() {
            try {
                using var request = new HttpRequestMessage(HttpMethod.Get, CommitsUrl);
                // GitHub's REST API rejects requests that carry no User-Agent header.
                request.Headers.Add("User-Agent", "DorlaNix");

                using var response = await ContentHandler.httpClient.SendAsync(request);
                // Turns a non-success status, for example 404 for an unknown branch, into an
                // HttpRequestException, which the catch shows as an error card.
                response.EnsureSuccessStatusCode();

                string json = await response.Content.ReadAsStringAsync();
                // Returns null when the body is the JSON literal null. Malformed JSON or a
                // non-array body throws into the catch.
                List<GitHubCommit>? commits = JsonSerializer.Deserialize<List<GitHubCommit>>(json, JsonOptions);

                // Clearing only after the download succeeds keeps the previous cards visible while
                // the request is in flight.
                NewsItems.Clear();

                if (commits == null || commits.Count == 0) {
                    NewsItems.Add(BuildEmptyCard());
                    return;
                }

                // BuildNewsCard returns null for entries without a commit object, and those
                // entries are skipped. That is why the count is checked again after the loop.
                foreach (var commit in commits) {
                    var card = BuildNewsCard(commit);
                    if (card != null) {
                        NewsItems.Add(card);
                    }
                }

                if (NewsItems.Count == 0) {
                    NewsItems.Add(BuildEmptyCard());
                }
            } catch (Exception ex) {
                // Drops any cards already added before the failure, so the error card stands
                // alone.
                NewsItems.Clear();
                NewsItems.Add(BuildErrorCard(ex.Message));
            }
        }

        /// <summary>
        /// Returns null only when the entry or its commit object is missing. Every other field has
        /// a fallback text, so partial data still yields a card.
        /// </summary>
        private CommitNewsCard? BuildNewsCard(GitHubCommit source) {
            if (source == null || source.commit == null) {
                return null;
            }
            
            string fullMessage = SafeText(source.commit.message);
            string title = GetCommitTitle(fullMessage);
            // Order matters here: the category is derived from the title, and the preview falls
            // back to a sentence chosen by category.
            string category = ClassifyCommit(title, fullMessage);
            string previewText = BuildPreviewText(fullMessage, title, category);
            GetCategoryBrushes(category, out Brush badgeBackground, out Brush badgeBorderBrush);

            string sha = string.IsNullOrWhiteSpace(source.sha) ? "unknown" : source.sha.Trim();
            // A 40-character sha is cut to its first 7 characters. The fallback "unknown" is
            // exactly 7 characters long, so it is kept whole.
            string shortSha = sha.Length > 7 ? sha.Substring(0, 7) : sha;

            // A missing author gives TryParse a null string, which fails and leads to the
            // "Unknown" texts below. On success the parsed offset is kept, so ToLocalTime converts
            // to the machine's zone.
            bool hasValidDate = DateTimeOffset.TryParse(source.commit.author?.date, out DateTimeOffset commitDate);
            string displayDate = hasValidDate
                ? commitDate.ToLocalTime().ToString("MMM d, yyyy h:mm tt")
                : "Unknown date";

            string relativeDate = hasValidDate
                ? BuildRelativeTime(commitDate.ToLocalTime())
                : "Unknown time";

            string author = "Unknown author";
            if (source.commit.author != null && !string.IsNullOrWhiteSpace(source.commit.author.name)) {
                author = source.commit.author.name.Trim();
            }

            // Prefers the API's html_url. Without it, the link is built from the full sha, not the
            // shortened one.
            string commitUrl = !string.IsNullOrWhiteSpace(source.html_url)
                ? source.html_url.Trim()
                : $"https://github.com/{RepoOwner}/{RepoName}/commit/{sha}";

            return new CommitNewsCard {
                CategoryLabel = category,
                BadgeBackground = badgeBackground,
                BadgeBorderBrush = badgeBorderBrush,
                ShortSha = shortSha,
                Title = title,
                PreviewText = previewText,
                Author = author,
                DisplayDate = displayDate,
                RelativeDate = relativeDate,
                CommitUrl = commitUrl
            };
        }

        /// <summary>
        /// Shown when GitHub returns an empty list or when every entry lacks commit data. The empty
        /// CommitUrl makes OpenCommitUrl do nothing if this card's button is clicked.
        /// </summary>
        private static CommitNewsCard BuildEmptyCard() {
            return new CommitNewsCard {
                CategoryLabel = "Feed",
                BadgeBackground = BrushFromHex("#1A22354D"),
                BadgeBorderBrush = BrushFromHex("#334E7199"),
                ShortSha = "N/A",
                Title = "No commits were returned for the live branch.",
                PreviewText = "The development feed is ready, but GitHub did not return any commit entries for this request.",
                Author = "Elvanix LaunchPad",
                DisplayDate = DateTime.Now.ToString("MMM d, yyyy h:mm tt"),
                RelativeDate = "Just now",
                CommitUrl = string.Empty
            };
        }

        /// <summary>
        /// Appends the exception text after the fixed sentence; SafeText turns a null message into
        /// an empty string. The empty CommitUrl disables the link, as on the empty card.
        /// </summary>
        private static CommitNewsCard BuildErrorCard(string errorMessage) {
            return new CommitNewsCard {
                CategoryLabel = "Error",
                BadgeBackground = BrushFromHex("#2A4E1218"),
                BadgeBorderBrush = BrushFromHex("#66C05363"),
                ShortSha = "FAIL",
                Title = "Unable to load the development feed.",
                PreviewText = "GitHub commit data could not be retrieved. " + SafeText(errorMessage),
                Author = "Elvanix LaunchPad",
                DisplayDate = DateTime.Now.ToString("MMM d, yyyy h:mm tt"),
                RelativeDate = "Just now",
                CommitUrl = string.Empty
            };
        }

        /// <summary>
        /// A Trim that tolerates null, used throughout so that later string calls never receive
        /// null.
        /// </summary>
        private static string SafeText(string value) {
            return value == null ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Returns the first non-blank line, trimmed. \r is removed first, so CRLF and LF messages
        /// split the same way. Example: "\n  Fix login  \r\nDetails" becomes "", "  Fix login  ",
        /// "Details", which gives "Fix login".
        /// </summary>
        private static string GetCommitTitle(string message) {
            if (string.IsNullOrWhiteSpace(message)) {
                return "Untitled commit";
            }

            string[] lines = message.Replace("\r", string.Empty).Split('\n');

            foreach (string line in lines) {
                string trimmed = SafeText(line);
                if (!string.IsNullOrWhiteSpace(trimmed)) {
                    return trimmed;
                }
            }

            return "Untitled commit";
        }

        /// <summary>
        /// Uses the lines after index 0, which holds the subject in a normally formatted message.
        /// It skips blank lines and Co-authored-by trailers, keeps at most three lines and joins
        /// them with a bullet separator. Example: "Fix crash\n\nGuard null\nCo-authored-by: X\nAdd
        /// test" gives "Guard null  •  Add test".
        /// </summary>
        private static string BuildPreviewText(string message, string title, string category) {
            if (string.IsNullOrWhiteSpace(message)) {
                return BuildFallbackPreview(title, category);
            }

            string[] lines = message.Replace("\r", string.Empty).Split('\n');
            var contentLines = new List<string>();

            for (int i = 1; i < lines.Length; i++) {
                string trimmed = SafeText(lines[i]);
                if (string.IsNullOrWhiteSpace(trimmed)) {
                    continue;
                }

                if (trimmed.StartsWith("Co-authored-by:", StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }

                contentLines.Add(trimmed);

                // Caps the preview at three kept lines; later lines are never read.
                if (contentLines.Count >= 3) {
                    break;
                }
            }

            if (contentLines.Count > 0) {
                return string.Join("  •  ", contentLines);
            }

            // A commit with only a subject line ends up here, since no lines follow it.
            return BuildFallbackPreview(title, category);
        }

        /// <summary>
        /// Prefixes the normalized title with a phrase for the category. Example: the title "fix:
        /// crash on start" is classified as Fix and becomes "Bug fix update: crash on start". The
        /// category "Commit" falls to the default branch, which returns the cleaned title alone.
        /// </summary>
        private static string BuildFallbackPreview(string title, string category) {
            string cleanTitle = NormalizeTitleForPreview(title);

            if (string.IsNullOrWhiteSpace(cleanTitle)) {
                cleanTitle = "Commit details were not provided.";
            }

            switch (category) {
                case "Fix":
                    return "Bug fix update: " + cleanTitle;
                case "Feature":
                    return "Feature update: " + cleanTitle;
                case "Update":
                    return "Project update: " + cleanTitle;
                case "Cleanup":
                    return "Cleanup work: " + cleanTitle;
                case "Merge":
                    return "Branch merge activity: " + cleanTitle;
                default:
                    return cleanTitle;
            }
        }

        /// <summary>
        /// Strips the word before the first colon only when it is one of the listed prefixes, in
        /// any case, and text follows the colon. "Fix: x" gives "x", while "Docs: x" and a bare
        /// "fix:" are returned unchanged.
        /// </summary>
        private static string NormalizeTitleForPreview(string title) {
            string cleanTitle = SafeText(title);

            if (string.IsNullOrWhiteSpace(cleanTitle)) {
                return string.Empty;
            }

            int colonIndex = cleanTitle.IndexOf(':');

            // colonIndex > 0 excludes a leading colon, and < Length - 1 guarantees that at least
            // one character follows it.
            if (colonIndex > 0 && colonIndex < cleanTitle.Length - 1) {
                string prefix = cleanTitle.Substring(0, colonIndex).Trim().ToLowerInvariant();

                if (prefix == "fix" ||
                    prefix == "feat" ||
                    prefix == "feature" ||
                    prefix == "update" ||
                    prefix == "refactor" ||
                    prefix == "cleanup" ||
                    prefix == "chore") {
                    cleanTitle = cleanTitle.Substring(colonIndex + 1).Trim();
                }
            }

            return cleanTitle;
        }

        /// <summary>
        /// Checks the keyword groups in a fixed order, and the first match wins. A message
        /// mentioning both "fix" and "add" is therefore a Fix. Matching is by lowercase substring
        /// anywhere in the title plus the full message.
        /// </summary>
        private static string ClassifyCommit(string title, string fullMessage) {
            string combined = (SafeText(title) + " " + SafeText(fullMessage)).ToLowerInvariant();

            // StartsWith effectively tests the title, since combined begins with it. GitHub's
            // default merge subjects begin with "Merge".
            if (combined.StartsWith("merge") || combined.Contains("merge branch") || combined.Contains("pull request")) {
                return "Merge";
            }

            if (combined.Contains("fix") || combined.Contains("bug") || combined.Contains("repair") || combined.Contains("correct")) {
                return "Fix";
            }

            if (combined.Contains("add") || combined.Contains("implement") || combined.Contains("create") || combined.Contains("new feature") || combined.Contains("feat:")) {
                return "Feature";
            }

            if (combined.Contains("remove") || combined.Contains("cleanup") || combined.Contains("clean up") || combined.Contains("delete")) {
                return "Cleanup";
            }

            if (combined.Contains("update") || combined.Contains("change") || combined.Contains("adjust") || combined.Contains("refactor") || combined.Contains("tweak")) {
                return "Update";
            }

            // The fallback label; GetCategoryBrushes and BuildFallbackPreview handle it through
            // their default branches.
            return "Commit";
        }

        /// <summary>
        /// Maps each label from ClassifyCommit to a background and border brush pair. A label must
        /// match ClassifyCommit's return strings exactly; any other label gets the default pair.
        /// </summary>
        private static void GetCategoryBrushes(string category, out Brush background, out Brush border) {
            switch (category) {
                case "Fix":
                    background = BrushFromHex("#1A5A1919");
                    border = BrushFromHex("#669C4C4C");
                    return;

                case "Feature":
                    background = BrushFromHex("#1A0D5C45");
                    border = BrushFromHex("#6679E2B6");
                    return;

                case "Update":
                    background = BrushFromHex("#1A1B4B7A");
                    border = BrushFromHex("#6667A7F0");
                    return;

                case "Merge":
                    background = BrushFromHex("#1A5A430D");
                    border = BrushFromHex("#66D7A24D");
                    return;

                case "Cleanup":
                    background = BrushFromHex("#1A3F315F");
                    border = BrushFromHex("#669A78D4");
                    return;

                default:
                    background = BrushFromHex("#1A22354D");
                    border = BrushFromHex("#664E7199");
                    return;
            }
        }

        /// <summary>
        /// BrushConverter parses the "#AARRGGBB" strings used here. A result that is not a Brush
        /// falls back to Transparent.
        /// </summary>
        private static Brush BrushFromHex(string hex) {
            var brush = new BrushConverter().ConvertFromString(hex) as Brush;
            return brush ?? Brushes.Transparent;
        }

        /// <summary>
        /// Buckets the age into minutes, hours, days, weeks (7 to 29 days) and 30-day months, using
        /// the singular form for 1. Example: 10 days gives floor(10/7) = 1, so "1 week ago"; 95
        /// days gives floor(95/30) = 3, so "3 months ago". A future date gives a negative span and
        /// "Just now".
        /// </summary>
        private static string BuildRelativeTime(DateTimeOffset value) {
            TimeSpan span = DateTimeOffset.Now - value;

            if (span.TotalMinutes < 1) {
                return "Just now";
            }

            if (span.TotalMinutes < 60) {
                int minutes = Math.Max(1, (int)Math.Floor(span.TotalMinutes));
                return minutes == 1 ? "1 minute ago" : minutes + " minutes ago";
            }

            if (span.TotalHours < 24) {
                int hours = Math.Max(1, (int)Math.Floor(span.TotalHours));
                return hours == 1 ? "1 hour ago" : hours + " hours ago";
            }

            if (span.TotalDays < 7) {
                int days = Math.Max(1, (int)Math.Floor(span.TotalDays));
                return days == 1 ? "1 day ago" : days + " days ago";
            }

            if (span.TotalDays < 30) {
                int weeks = Math.Max(1, (int)Math.Floor(span.TotalDays / 7.0));
                return weeks == 1 ? "1 week ago" : weeks + " weeks ago";
            }

            int months = Math.Max(1, (int)Math.Floor(span.TotalDays / 30.0));
            return months == 1 ? "1 month ago" : months + " months ago";
        }

        /// <summary>
        /// Reads the URL from the clicked button's CommandParameter and ignores any sender that is
        /// not a Button.
        /// </summary>
        private void OpenCommitButton_Click(object sender, RoutedEventArgs e) {
            if (!(sender is Button button)) {
                return;
            }

            OpenCommitUrl(button.CommandParameter as string);
        }

        /// <summary>
        /// A blank URL, as on the empty and error cards, does nothing. UseShellExecute = true hands
        /// the URL to the operating system, which opens it with the default handler. A failure is
        /// reported in a modal SystemMessage instead of propagating.
        /// </summary>
        private static void OpenCommitUrl(string url) {
            if (string.IsNullOrWhiteSpace(url)) {
                return;
            }

            try {
                Process.Start(new ProcessStartInfo {
                    FileName = url,
                    UseShellExecute = true
                });
            } catch (Exception ex) {
                new SystemMessage("Connection Exception", "Failed to open link: " + ex.Message).ShowDialog();
            }
        }

        /// <summary>
        /// Mirrors the parts of GitHub's commit-list JSON that are read; any of these properties
        /// may deserialize to null.
        /// </summary>
        public sealed class GitHubCommit {
            public string sha { get; set; }
            public string html_url { get; set; }
            public CommitDetail commit { get; set; }
        }

        public sealed class CommitDetail {
            public CommitAuthor author { get; set; }
            public string message { get; set; }
        }

        public sealed class CommitAuthor {
            public string name { get; set; }
            public string date { get; set; }
        }

        /// <summary>
        /// Holds ready-to-display strings and brushes for one card, so display needs no further
        /// formatting.
        /// </summary>
        public sealed class CommitNewsCard {
            public string CategoryLabel { get; set; }
            public Brush BadgeBackground { get; set; }
            public Brush BadgeBorderBrush { get; set; }
            public string ShortSha { get; set; }
            public string Title { get; set; }
            public string PreviewText { get; set; }
            public string Author { get; set; }
            public string DisplayDate { get; set; }
            public string RelativeDate { get; set; }
            public string CommitUrl { get; set; }
        }
    }
}
