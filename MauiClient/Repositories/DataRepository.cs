/*
 * Keeps the signed-in account, the online flag and a sync message as bindable state for the MAUI
 * UI, and fills them from the client's calls and events. Account updates pushed by the client are
 * not swapped in as a new object. They are merged into the existing account graph on the UI
 * dispatcher, walking account, users, courses, chapters, units and their children. At each level
 * SetIfChanged copies scalars, SyncList adds, updates and removes list items by key, and
 * EnsureSorted restores order with single moves. Each level reports whether anything changed, so
 * the caller can raise a single Account notification.
 */
using Milavo.Offline.Shared.Communication;
using Milavo.Offline.Shared.Communication.DTO;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;

namespace MauiClient.Repositories
{
    public partial class DataRepository : ObservableObject
    {

        /// <summary>
        /// Source of the account calls and of the three events the constructor subscribes to.
        /// </summary>
        private readonly IClient _client;
        private readonly Microsoft.Extensions.Logging.ILogger<DataRepository> _logger;
        /// <summary>
        /// Receives the account Uid after a successful login.
        /// </summary>
        private readonly ITokenStorageService _tokenStorage;

        [ObservableProperty]
        private AccountDTO account;

        [ObservableProperty]
        private string syncStatus;

        [ObservableProperty]
        private bool loading;

        /// <summary>
        /// Besides its own notification, a change here also raises notifications for OnlineColor,
        /// OnlineColorString and SyncStatus, so views bound to those computed or dependent values
        /// refresh too.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(OnlineColor), nameof(OnlineColorString), nameof(SyncStatus))]
        private bool online;


        public DataRepository(IClient client, Microsoft.Extensions.Logging.ILogger<DataRepository> logger, ITokenStorageService tokenStorage)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _tokenStorage = tokenStorage ?? throw new ArgumentNullException(nameof(tokenStorage));

            // Subscribing in the constructor means the repository reacts to client events from the
            // moment it exists; no unsubscribe appears here.
            _client.UpdateAccount += UpdateAccount;
            _client.FileSyncUpdate += FileSyncUpdate;
            _client.OnlineStatus += OnlineStatus;
        }

        private void OnlineStatus(bool online) => Online = online;

        public Color OnlineColor => Online? Colors.LightGreen : Colors.LightCoral;
        /// <summary>
        /// Label text for the online and offline states, chosen the same way as OnlineColor.
        /// </summary>
        public string OnlineColorString => Online ? "מצב מקוון" : "מצב מנותק";
        /// <summary>
        /// Progress messages are shown only while online; when offline the status is set to an
        /// empty string rather than to the incoming message.
        /// </summary>
        private void FileSyncUpdate(string message) => SyncStatus = Online? message: "";

        /* --- small helpers --------------------------------------------------- */
        private static bool SetIfChanged<T>(Func<T> getter, Action<T> setter, T value)
        {
            // EqualityComparer.Default uses the type's Equals, so for a reference type without an
            // Equals override a new but equal instance counts as a change and is assigned.
            if (EqualityComparer<T>.Default.Equals(getter(), value)) return false;
            setter(value);
            return true;
        }

        /// <summary>
        /// Makes target hold the same keys as source and returns true if anything was removed,
        /// added or updated in place. Existing target items keep their identity and are only
        /// mutated through updateExisting, which lets bound UI rows survive a refresh.
        /// </summary>
        private static bool SyncList<T, TKey>(
                IList<T> target,
                IList<T> source,
                Func<T, TKey> keySelector,
                Func<T, T, bool> updateExisting,
                Func<T, T>? cloneNew = null)
        {
            // A null source is treated as empty, so every target item is then removed.
            source ??= Array.Empty<T>();
            bool changed = false;

            // ToDictionary throws on a duplicate or null key, so both lists must have unique,
            // non-null keys.
            var srcDict = source.ToDictionary(keySelector);
            var tgtDict = target.ToDictionary(keySelector);

            // 1) delete stale items (iterate backwards to protect indices)
            for (int i = target.Count - 1; i >= 0; i--)
            {
                // Removing from the end keeps the indices of items not yet visited valid.
                var key = keySelector(target[i]);
                if (!srcDict.ContainsKey(key))
                {
                    target.RemoveAt(i);
                    changed = true;
                }
            }

            // 2) update or add
            foreach (var (key, srcItem) in srcDict)
            {
                // tgtDict was built before the removals, but removed keys are never in srcDict, so
                // a lookup here only finds items still in target.
                if (tgtDict.TryGetValue(key, out var tgtItem))
                {
                    if (updateExisting(tgtItem, srcItem))
                        changed = true;          // in-place update
                }
                else
                {
                    // New items are appended at the end in dictionary order. The callers here pass
                    // no cloneNew, so the source instance itself joins the target list, and
                    // ordering is left to EnsureSorted afterwards. Example: target keys [1,2,3]
                    // and source keys [2,4] give removals of 3 and 1, an update of 2 and an added
                    // 4, leaving [2,4] and returning true.
                    target.Add(cloneNew != null ? cloneNew(srcItem) : srcItem);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Handler for pushed account data. It applies the data only when an account is loaded and
        /// the Uid matches; a null update carries a null Uid and is ignored unless the loaded
        /// account's Uid is null too.
        /// </summary>
        public void UpdateAccount(AccountDTO updatedAccount)
        {
            // Only apply server updates to same account
            if (Account is null || Account.Uid != updatedAccount?.Uid)
                return;

            // The merge runs through the application dispatcher because it mutates collections the
            // UI may be bound to. If Application.Current is null, nothing is applied.
            Application.Current?.Dispatcher.Dispatch(() =>
            {
                // The merge mutates the existing Account object in place, so its setter never runs
                // and no notification fires on its own; hence the explicit OnPropertyChanged
                // below, raised once whatever the number of changes.
                var changed = UpdateAccount(Account, updatedAccount);
                if (changed)
                    OnPropertyChanged(nameof(Account));   // ← single notify
            });
        }

        public async Task<AccountDTO?> LoadAccount()
        {
            // Assigning through the generated property raises the Account change notification,
            // unlike the in-place merge.
            Account = await _client.GetAccountAsync();
            return Account;
        }
        public async Task DeleteAccount()
        {
            // Account is cleared only after the server call completes; if the call throws, the
            // local account stays set.
            await _client.DeleteAccountAsync();
            Account = null;
        }
        public async Task<AccountDTO?> LoadAccount(string username, string password)
        {
            // Login replaces Account outright; on success the Uid is handed to token storage.
            Account = await _client.AccountLoginAsync(username, password);
            if (Account != null) _tokenStorage.SaveTokenAsync(Account.Uid);
            return Account;
        }
        /// <summary>
        /// Merges source into target and returns whether anything differed. Null on either side
        /// does nothing and returns false. Missing target collections are created empty first so
        /// SyncList always has a list to fill.
        /// </summary>
        public bool UpdateAccount(AccountDTO target, AccountDTO source)
        {
            if (target is null || source is null) return false;

            bool changed = false;

            // --- simple scalars -------------------------------------------------
            changed |= SetIfChanged(() => target.Uid, v => target.Uid = v, source.Uid);
            changed |= SetIfChanged(() => target.Type, v => target.Type = v, source.Type);
            changed |= SetIfChanged(() => target.Name, v => target.Name = v, source.Name);

            // --- collections ----------------------------------------------------
            target.Users ??= [];
            // Users are matched by Uid and merged with UpdateUser; unlike courses they are not
            // re-sorted afterwards.
            changed |= SyncList(target.Users, source.Users,
                                 u => u.Uid, UpdateUser);

            // Courses are matched by Id. Because SyncList appends new ones at the end, the sort
            // below is what puts them in Id order.
            target.Courses ??= [];
            changed |= SyncList(target.Courses, source.Courses,
                                 c => c.Id, UpdateCourse);

            // ensure deterministic ordering
            if (target.Courses is { })
                if (EnsureSorted(target.Courses, c => c.Id))
                    changed = true;

            return changed;
        }

        /* --- User ------------------------------------------------------------ */
        public bool UpdateUser(UserDTO target, UserDTO source)
        {
            // Same pattern as the account merge, applied to the user's scalars and then to the
            // user's own course list.
            bool changed = false;

            changed |= SetIfChanged(() => target.Uid, v => target.Uid = v, source.Uid);
            changed |= SetIfChanged(() => target.FirstName, v => target.FirstName = v, source.FirstName);
            changed |= SetIfChanged(() => target.LastName, v => target.LastName = v, source.LastName);
            changed |= SetIfChanged(() => target.IsMale, v => target.IsMale = v, source.IsMale);
            changed |= SetIfChanged(() => target.Email, v => target.Email = v, source.Email);
            changed |= SetIfChanged(() => target.Mobile, v => target.Mobile = v, source.Mobile);
            changed |= SetIfChanged(() => target.Type, v => target.Type = v, source.Type);

            // nested collection for the user’s own courses (if any)
            target.Courses ??= [];
            changed |= SyncList(target.Courses, source.Courses,
                                 c => c.Id, UpdateCourse);
            if (target.Courses is { })
                if (EnsureSorted(target.Courses, c => c.Id))
                    changed = true;

            return changed;
        }

        /* --- Course ---------------------------------------------------------- */
        public bool UpdateCourse(CourseDTO target, CourseDTO source)
        {
            // Scalars are copied one by one. The nested chapters are then merged by Id and sorted
            // by SortID.
            bool changed = false;

            changed |= SetIfChanged(() => target.Id, v => target.Id = v, source.Id);
            changed |= SetIfChanged(() => target.Name, v => target.Name = v, source.Name);
            changed |= SetIfChanged(() => target.Description, v => target.Description = v, source.Description);
            changed |= SetIfChanged(() => target.Expires, v => target.Expires = v, source.Expires);
            changed |= SetIfChanged(() => target.Gender, v => target.Gender = v, source.Gender);
            changed |= SetIfChanged(() => target.CreatorName, v => target.CreatorName = v, source.CreatorName);
            changed |= SetIfChanged(() => target.LastUpdate, v => target.LastUpdate = v, source.LastUpdate);
            changed |= SetIfChanged(() => target.Background, v => target.Background = v, source.Background);
            changed |= SetIfChanged(() => target.ViewMin, v => target.ViewMin = v, source.ViewMin);
            changed |= SetIfChanged(() => target.ViewMax, v => target.ViewMax = v, source.ViewMax);
            changed |= SetIfChanged(() => target.IsLinear, v => target.IsLinear = v, source.IsLinear);
            changed |= SetIfChanged(() => target.Hero, v => target.Hero = v, source.Hero);
            changed |= SetIfChanged(() => target.Intro, v => target.Intro = v, source.Intro);
            changed |= SetIfChanged(() => target.Tags, v => target.Tags = v, source.Tags);

            // nested chapters
            target.Chapters ??= [];
            changed |= SyncList(target.Chapters, source.Chapters,
                                 ch => ch.Id, UpdateChapter);
            // A chapter without a SortID gets int.MaxValue and so sorts last. Example: SortIDs
            // [null, 2, 1] become [1, 2, null]. Ties keep their current relative order because the
            // ordering is stable.
            if (target.Chapters is { })
                if (EnsureSorted(target.Chapters, ch => ch.SortID ?? int.MaxValue))
                    changed = true;

            return changed;
        }

        /* --- Chapter --------------------------------------------------------- */
        public bool UpdateChapter(ChapterDTO target, ChapterDTO source)
        {
            // Chapter scalars, then units merged by Id and ordered by SortID, with missing SortIDs
            // last as for chapters.
            bool changed = false;

            changed |= SetIfChanged(() => target.Id, v => target.Id = v, source.Id);
            changed |= SetIfChanged(() => target.Name, v => target.Name = v, source.Name);
            changed |= SetIfChanged(() => target.CourseId, v => target.CourseId = v, source.CourseId);

            // nested units
            target.Units ??= [];
            changed |= SyncList(target.Units, source.Units,
                                 u => u.Id, UpdateUnit);
            if (target.Units is { })
                if (EnsureSorted(target.Units, u => u.SortID ?? int.MaxValue))
                    changed = true;
            return changed;
        }

        /* --- Unit ------------------------------------------------------------ */
        public bool UpdateUnit(UnitDTO target, UnitDTO source)
        {
            // Besides scalars and the attachment list, a unit has two optional single children,
            // Article and Video, merged by presence instead of by key.
            bool changed = false;

            changed |= SetIfChanged(() => target.Id, v => target.Id = v, source.Id);
            changed |= SetIfChanged(() => target.TypeId, v => target.TypeId = v, source.TypeId);
            changed |= SetIfChanged(() => target.RefId, v => target.RefId = v, source.RefId);
            changed |= SetIfChanged(() => target.Title, v => target.Title = v, source.Title);
            changed |= SetIfChanged(() => target.Passcode, v => target.Passcode = v, source.Passcode);
            changed |= SetIfChanged(() => target.CompleteTaskAfterReview, v => target.CompleteTaskAfterReview = v, source.CompleteTaskAfterReview);
            changed |= SetIfChanged(() => target.Author, v => target.Author = v, source.Author);
            changed |= SetIfChanged(() => target.Summary, v => target.Summary = v, source.Summary);
            changed |= SetIfChanged(() => target.Text, v => target.Text = v, source.Text);
            changed |= SetIfChanged(() => target.Synced, v => target.Synced = v, source.Synced);
            changed |= SetIfChanged(() => target.ChapterId, v => target.ChapterId = v, source.ChapterId);

            // nested attachments
            target.Attachments ??= [];
            changed |= SyncList(target.Attachments, source.Attachments,
                                 a => a.Id, UpdateAttachment);

            // nested article (single child)
            if (source.Article is null)
            {
                // A child missing from the source is removed from the target.
                if (target.Article is not null)
                {
                    target.Article = null;
                    changed = true;
                }
            }
            else
            {
                if (target.Article is null)
                {
                    // A fresh empty child is created and then filled by UpdateArticle, so the
                    // target never holds the source's own Article instance.
                    target.Article = new ArticleDTO();
                    changed = true;
                }
                changed |= UpdateArticle(target.Article, source.Article);
            }

            // nested video (single child)
            if (source.Video is null)
            {
                if (target.Video is not null)
                {
                    target.Video = null;
                    changed = true;
                }
            }
            else
            {
                if (target.Video is null)
                {
                    // Same presence rule as Article: an empty VideoDTO is created, then filled
                    // from the source.
                    target.Video = new VideoDTO();
                    changed = true;
                }
                changed |= UpdateVideo(target.Video, source.Video);
            }

            // sort attachments if any
            if (target.Attachments is { })
                if (EnsureSorted(target.Attachments, a => a.Id))
                    changed = true;

            return changed;
        }


        /* --- Article / Attachment / Video (shallow scalars) ------------------ */
        private bool UpdateArticle(ArticleDTO target, ArticleDTO source)
        {
            // Scalar-only merges with no nested collections; each returns true if any field was
            // assigned.
            bool changed = false;
            changed |= SetIfChanged(() => target.Id, v => target.Id = v, source.Id);
            changed |= SetIfChanged(() => target.Uid, v => target.Uid = v, source.Uid);
            changed |= SetIfChanged(() => target.Path, v => target.Path = v, source.Path);
            changed |= SetIfChanged(() => target.UnitId, v => target.UnitId = v, source.UnitId);
            return changed;
        }

        public bool UpdateAttachment(AttachmentDTO target, AttachmentDTO source)
        {
            bool changed = false;
            changed |= SetIfChanged(() => target.Id, v => target.Id = v, source.Id);
            changed |= SetIfChanged(() => target.Title, v => target.Title = v, source.Title);
            changed |= SetIfChanged(() => target.Text, v => target.Text = v, source.Text);
            changed |= SetIfChanged(() => target.FileName, v => target.FileName = v, source.FileName);
            changed |= SetIfChanged(() => target.Url, v => target.Url = v, source.Url);
            changed |= SetIfChanged(() => target.UnitId, v => target.UnitId = v, source.UnitId);
            return changed;
        }

        public bool UpdateVideo(VideoDTO target, VideoDTO source)
        {
            bool changed = false;
            changed |= SetIfChanged(() => target.Uid, v => target.Uid = v, source.Uid);
            changed |= SetIfChanged(() => target.Asset, v => target.Asset = v, source.Asset);
            changed |= SetIfChanged(() => target.Duration, v => target.Duration = v, source.Duration);
            changed |= SetIfChanged(() => target.Picture, v => target.Picture = v, source.Picture);
            changed |= SetIfChanged(() => target.Md5, v => target.Md5 = v, source.Md5);
            changed |= SetIfChanged(() => target.Sync, v => target.Sync = v, source.Sync);
            changed |= SetIfChanged(() => target.UnitId, v => target.UnitId = v, source.UnitId);
            return changed;
        }


        /// <summary>
        /// Reorders oc in place into stable key order using ObservableCollection.Move, so each
        /// change is raised as a move rather than a reset, and returns whether any move happened.
        /// Lists of zero or one item are already sorted.
        /// </summary>
        private static bool EnsureSorted<T, TKey>(
                ObservableCollection<T> oc,
                Func<T, TKey> keySelector,
                IComparer<TKey>? cmp = null)
        {
            if (oc is null || oc.Count <= 1) return false;

            // With no comparer given, the key type's default ordering is used.
            cmp ??= Comparer<TKey>.Default;

            // ideal order
            var ideal = oc.Select((item, idx) => new { item, idx, key = keySelector(item) })
                          .OrderBy(x => x.key, cmp)       // stable!
                          .Select(x => x.item)
                          .ToList();

            // idxMap maps each item to its current position. ToDictionary throws if two items are
            // equal, so the items must be distinct.
            bool changed = false;
            var idxMap = oc.Select((it, i) => new { it, i })
                           .ToDictionary(x => x.it, x => x.i);

            // Positions before i already hold their ideal items, so the wanted item is always
            // found at i or later and is moved forward to i. Example: [C, A, B] with keys 3, 1, 2
            // moves A from 1 to 0, giving [A, C, B], then B from 2 to 1, giving [A, B, C]. C is
            // then already at 2, so there are two moves and the result is true.
            for (int i = 0; i < ideal.Count; i++)
            {
                var itm = ideal[i];
                int curIdx = idxMap[itm];
                if (curIdx == i) continue;                 // already in place
                oc.Move(curIdx, i);                     // single slide
                changed = true;
                // update indices of shifted rows
                idxMap.Clear();
                // A Move shifts every item between the old and new positions, so the whole map is
                // rebuilt before the next lookup.
                for (int k = 0; k < oc.Count; k++) idxMap[oc[k]] = k;
            }
            return changed;
        }
    }
}
