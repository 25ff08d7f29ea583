using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services.Sharing
{
    /// <summary>Who owns a shared item, who may change it, and what a write records.</summary>
    public static class SharedOwnership
    {
        /// <summary>The owner an item has: its recorded owner, else its author; null for neither.</summary>
        public static string? EffectiveOwner(string? owner, string? author)
            => !string.IsNullOrWhiteSpace(owner) ? owner!.Trim()
               : !string.IsNullOrWhiteSpace(author) ? author!.Trim()
               : null;

        /// <summary>Whether this login may change an item of that owner: its own, or nobody's.</summary>
        public static bool CanWrite(string? owner) => string.IsNullOrWhiteSpace(owner) || SharingIdentity.IsMe(owner);

        /// <summary>Refuses a change of someone else's item.</summary>
        public static void RequireOwner(string what, string? owner, string? ownerName)
        {
            if (CanWrite(owner)) return;
            throw new SharedWriteRefusedException(SharedRefusal.NotOwner,
                what + " belongs to " + SharingIdentity.Describe(owner!, ownerName)
                + "; only the owner changes it. Make your own copy, or ask them to hand it over.");
        }

        /// <summary>What a write records: the owner kept (or this login for a new item) and this login as the author.</summary>
        public static SharedOwner ForWrite(SharedOwner? responsible)
        {
            var me = SharingIdentity.Current;
            bool kept = responsible != null && !string.IsNullOrWhiteSpace(responsible.Owner);
            return new SharedOwner
            {
                Owner = kept ? responsible!.Owner.Trim() : me.Account,
                OwnerName = kept ? responsible!.OwnerName : me.DisplayName,
                Author = me.Account,
            };
        }

        /// <summary>What a copy of someone's item was made from.</summary>
        public static SharedBasedOn BasedOn(string scope, string name, string? owner, int revision, string? hash)
            => new SharedBasedOn { Scope = scope, Name = name, Owner = owner, Revision = revision, Hash = hash };
    }

    /// <summary>
    /// Whether the file of a shared item was written by the author it names: the file system records
    /// the account that created a file, which the author named inside cannot fake.
    /// </summary>
    public static class AuthorCheck
    {
        /// <summary>The word for a result: verified, unverified or unknown.</summary>
        public static string Word(AuthorCheckResult result) => result switch
        {
            AuthorCheckResult.Verified => "verified",
            AuthorCheckResult.Unverified => "unverified",
            _ => "unknown",
        };

        /// <summary>Verified when the file is owned by the author's account, unverified when by another,
        /// unknown when its owner cannot be read.</summary>
        public static AuthorCheckResult Verify(string path, string? author)
        {
            if (string.IsNullOrWhiteSpace(author)) return AuthorCheckResult.Unknown;
            string? owner = FileOwner(path);
            if (owner == null) return AuthorCheckResult.Unknown;
            return string.Equals(owner, author!.Trim(), StringComparison.OrdinalIgnoreCase) ? AuthorCheckResult.Verified : AuthorCheckResult.Unverified;
        }

        /// <summary>Every file verified: verified; any one written by another account: unverified; else unknown.</summary>
        public static AuthorCheckResult VerifyAll(IEnumerable<string> paths, string? author)
        {
            var results = paths.Select(p => Verify(p, author)).ToList();
            if (results.Count == 0) return AuthorCheckResult.Unknown;
            if (results.Contains(AuthorCheckResult.Unverified)) return AuthorCheckResult.Unverified;
            return results.All(r => r == AuthorCheckResult.Verified) ? AuthorCheckResult.Verified : AuthorCheckResult.Unknown;
        }

        /// <summary>Whether every file was created by this Windows login.</summary>
        public static bool AllCreatedByThisLogin(IEnumerable<string> paths)
        {
            var list = paths.ToList();
            return list.Count > 0 && list.All(p => string.Equals(FileOwner(p), SharingIdentity.WindowsAccount, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Whether a path is in this login's own data folder, which no one else writes.</summary>
        public static bool InUserDataFolder(string? path)
            => !string.IsNullOrWhiteSpace(path) && SharedMirror.RelativeTo(ServerPaths.Home, path!) != null;

        /// <summary>Whether a project item lies in a model folder (not in the shared folder nor in this
        /// login's data): files there travel with the model, so their creator says nothing.</summary>
        public static bool InModelFolder(bool isProject, string? path)
        {
            if (!isProject || string.IsNullOrWhiteSpace(path) || InUserDataFolder(path)) return false;
            string? shared = SharingSettings.Current.Folder;
            return shared == null || SharedMirror.RelativeTo(shared, path!) == null;
        }

        /// <summary>The account that owns a file, or null when it cannot be read.</summary>
        private static string? FileOwner(string path)
        {
            try
            {
                return File.GetAccessControl(path).GetOwner(typeof(NTAccount))?.Value;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
