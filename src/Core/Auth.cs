/*
 * Names the permission-checked actions and gives each a default required level. Passwords are
 * hashed with PBKDF2-SHA256 and a fresh random salt. The result is stored as Base64 salt and key
 * joined by ":". Verify rebuilds the key with the stored salt and the same settings, then compares
 * the two.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ObdeTec.Core
{
    /// <summary>
    /// Each constant is both an action name and a key in Defaults. The defaults use level 1 for
    /// ordinary actions and 9 for manager-only ones.
    /// </summary>
    public static class SecurityKeys
    {
        public const string Management = "Management";
        public const string Settings = "Settings";
        public const string VoidOrder = "VoidOrder";
        public const string VoidItem = "VoidItem";
        public const string LockSale = "LockSale";
        public const string UnlockSale = "UnlockSale";
        public const string SplitOrder = "SplitOrder";
        public const string Discount = "Discount";
        public const string DeleteDocument = "DeleteDocument";
        public const string ClosingDay = "ClosingDay";
        public const string Refund = "Refund";
        public const string ChangePrice = "ChangePrice";
        public const string OpenOrders = "OpenOrders";
        public const string SalesHistory = "SalesHistory";
        public const string ReprintReceipt = "ReprintReceipt";
        public const string StartingCash = "StartingCash";
        public const string UserProfile = "UserProfile";
        public const string DesignFloorPlans = "DesignFloorPlans";
        public const string TaxOverride = "TaxOverride";
        public const string CreditPayments = "CreditPayments";
        public const string OutstandingBalance = "OutstandingBalance";
        public const string EditSale = "EditSale";

        /// <summary>Default level required for each action (9 = manager).</summary>
        public static readonly Dictionary<string, int> Defaults = new()
        {
            [Management] = 9, [Settings] = 9,
            [VoidOrder] = 1, [VoidItem] = 1, [LockSale] = 1, [UnlockSale] = 9, [SplitOrder] = 1,
            [Discount] = 1, [DeleteDocument] = 9, [ClosingDay] = 9, [Refund] = 1, [ChangePrice] = 1,
            [OpenOrders] = 9, [SalesHistory] = 1, [ReprintReceipt] = 1, [StartingCash] = 1,
            [UserProfile] = 1, [DesignFloorPlans] = 9, [TaxOverride] = 9,
            [CreditPayments] = 1, [OutstandingBalance] = 1, [EditSale] = 9
        };
    }

    /// <summary>Passwords: PBKDF2-SHA256 with a random salt, stored as "salt:key" in Base64.</summary>
    public static class Pwd
    {
        /// <summary>
        /// An empty password is stored as "". Every call draws a new 16-byte salt, so hashing the
        /// same password twice gives different strings. The iteration count and key length must
        /// stay in step with Verify.
        /// </summary>
        public static string Hash(string p)
        {
            if (string.IsNullOrEmpty(p)) return "";
            var salt = RandomNumberGenerator.GetBytes(16);
            var key = Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(p), salt, 50000, HashAlgorithmName.SHA256, 32);
            return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(key);
        }

        /// <summary>
        /// An empty stored value accepts only an empty or null password, which pairs with Hash("").
        /// A value without exactly one ":" fails. Text that is not valid Base64 throws
        /// FormatException. FixedTimeEquals returns false when the key lengths differ.
        /// </summary>
        public static bool Verify(string p, string stored)
        {
            if (string.IsNullOrEmpty(stored)) return string.IsNullOrEmpty(p);
            var parts = stored.Split(':');
            if (parts.Length != 2) return false;
            var salt = Convert.FromBase64String(parts[0]);
            var key = Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(p ?? ""), salt, 50000, HashAlgorithmName.SHA256, 32);
            return CryptographicOperations.FixedTimeEquals(key, Convert.FromBase64String(parts[1]));
        }
    }
}
