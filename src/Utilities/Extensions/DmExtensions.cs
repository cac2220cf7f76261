using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.Extensions
{
    /// <summary>
    /// Extension methods on Revit and .NET types that the add-in calls everywhere: transactions
    /// that run both inside and outside an open transaction, editability in workshared projects,
    /// tolerant number comparison, and small dictionary and string helpers.
    /// </summary>
    public static partial class DmExtensions
    {
        /// <summary>Comparison tolerance of Eq and EqGreater when the caller gives none.</summary>
        public const double Tolerance = 1.0e-9;

        /// <summary>
        /// Starts the transaction only when none is open on the document yet and the document can
        /// be changed. Returns whether it was started here, so that CommitIfStarted commits only
        /// what this call opened and code inside a caller's transaction simply joins it.
        /// </summary>
        public static bool StartIfModifiable(this Transaction t, Document doc)
        {
            if (doc.IsModifiable || doc.IsReadOnly) return false;
            t.Start();
            return true;
        }

        /// <summary>Commits the transaction when StartIfModifiable started it.</summary>
        public static void CommitIfStarted(this Transaction t, Document doc, bool started)
        {
            if (started && t.HasStarted()) t.Commit();
        }

        /// <summary>Starts the group only when no transaction is open on the document and it can be changed; AssimilateIfStarted ends it.</summary>
        public static bool StartIfModifiable(this TransactionGroup tg, Document doc)
        {
            if (doc.IsModifiable || doc.IsReadOnly) return false;
            tg.Start();
            return true;
        }

        /// <summary>Rolls the group back when it is still open.</summary>
        public static void RollbackIfStarted(this TransactionGroup tg)
        {
            if (tg.HasStarted()) tg.RollBack();
        }

        /// <summary>Merges the group into one undo item when it is still open.</summary>
        public static void AssimilateIfStarted(this TransactionGroup tg)
        {
            if (tg.HasStarted()) tg.Assimilate();
        }

        /// <summary>
        /// True when the element can be changed by this user: its document is not read-only and,
        /// in a workshared project, no other user owns it.
        /// </summary>
        public static bool IsEditable(this Element e)
        {
            if (e == null || !e.IsValidObject) return false;
            Document doc = e.Document;
            if (doc.IsReadOnly) return false;
            if (!doc.IsWorkshared) return true;
            return WorksharingUtils.GetCheckoutStatus(doc, e.Id) != CheckoutStatus.OwnedByOtherUser;
        }

        public static ElementId MakeElementId(this long id) => new ElementId(id);

        /// <summary>True when the two values differ by no more than the tolerance.</summary>
        public static bool Eq(this double a, double b, double tolerance = Tolerance) => Math.Abs(a - b) <= tolerance;

        /// <summary>True when a is greater than b or equal to it within the tolerance.</summary>
        public static bool EqGreater(this double a, double b, double tolerance = Tolerance) => a > b || a.Eq(b, tolerance);

        /// <summary>True when a is less than b or equal to it within the tolerance.</summary>
        public static bool EqLess(this double a, double b, double tolerance = Tolerance) => a < b || a.Eq(b, tolerance);

        /// <summary>True when the list is null or has no items.</summary>
        public static bool IsNullOrEmpty<T>(this ICollection<T> list) => list == null || list.Count == 0;

        /// <summary>The value stored under the key, or the default when the key is missing.</summary>
        public static T GetValueOrDefault<T>(this IDictionary<int, T> map, int key, T defaultValue) =>
            map != null && map.TryGetValue(key, out T value) ? value : defaultValue;

        /// <summary>Stores the value under the key, replacing the one there.</summary>
        public static void Replace<TKey, TValue>(this Dictionary<TKey, TValue> map, TKey key, TValue value) => map[key] = value;

        /// <summary>The enum value named by the text (case ignored), or the default when none is.</summary>
        public static T ToEnum<T>(this string value, T defaultValue) where T : struct, Enum =>
            Enum.TryParse(value?.Trim(), true, out T result) && Enum.IsDefined(typeof(T), result) ? result : defaultValue;

        public static string CapitalizeFirstLetter(string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);
    }
}
