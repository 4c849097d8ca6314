/*
 * Wraps reading, writing, deleting and listing of registry values. Each call opens its hive
 * through BaseKey and the subkey in a using scope, so both handles are released before it returns.
 * Read, KeyExists and ValueNames turn missing keys and exceptions into empty results, while Write
 * and Delete let exceptions reach the caller. Write passes data through Convert to get the integer
 * types DWORD and QWORD need, and ValueEquals compares a value returned by Read with a desired
 * target.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace LanriVio.Core.Tweaks
{
    /// <summary>
    /// Değer okuma/yazma/silme işlemlerini kapsayan yardımcı sınıf.
    ///
    /// 32-bit ile başlatılan uygulamalarda Registry.HKEY_LOCAL_MACHINE
    /// 32-bit hive'a (Wow6432Node) açılabiliyor. Bu yüzden tüm erişimlerde
    /// RegistryView.Registry64 belirlenir ve hive OpenBaseKey ile açılır.
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// Hive isminden RegistryKey nesnesi döndürür.
        /// Her zaman RegistryView.Registry64 ile açılır.
        /// </summary>
        public static RegistryKey BaseKey(string hive)
        {
            // The hive name is matched case-insensitively, so "hklm" works like "HKLM", and any
            // other name throws ArgumentException. The caller owns the returned key and must
            // dispose it.
            return hive.ToUpperInvariant() switch
            {
                "HKLM" => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64),
                "HKCU" => RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64),
                "HKU" => RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64),
                "HKCR" => RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64),
                _ => throw new ArgumentException("Unsupported hive: " + hive),
            };
        }

        /// <summary>
        /// Belirtilen değerin kind/value çiftini okur.
        /// </summary>
        public static RegValue Read(string hive, string path, string name)
        {
            try
            {
                using RegistryKey hiveKey = BaseKey(hive);
                using RegistryKey? key = hiveKey.OpenSubKey(path, false);
                // A missing key, a missing value and a caught exception all give Exists=false with
                // Kind Unknown, so callers cannot tell these cases apart.
                if (key == null) return new RegValue(false, RegistryValueKind.Unknown, null);
                // DoNotExpandEnvironmentNames returns expandable strings as stored, with
                // references such as %SystemRoot% left unexpanded.
                object? v = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (v == null) return new RegValue(false, RegistryValueKind.Unknown, null);
                return new RegValue(true, key.GetValueKind(name), v);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Registry read failed: {hive}\\{path}\\{name}", ex);
                return new RegValue(false, RegistryValueKind.Unknown, null);
            }
        }

        /// <summary>
        /// Anahtarın varlığını kontrol eder (değer olmayabilir de).
        /// </summary>
        public static bool KeyExists(string hive, string path)
        {
            try
            {
                using RegistryKey hiveKey = BaseKey(hive);
                using RegistryKey? key = hiveKey.OpenSubKey(path, false);
                return key != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Değeri yazar (gerekirse anahtarı oluşturur).
        /// </summary>
        public static void Write(string hive, string path, string name, object value, RegistryValueKind kind)
        {
            using RegistryKey hiveKey = BaseKey(hive);
            using RegistryKey key = hiveKey.CreateSubKey(path, true)
                ?? throw new InvalidOperationException("Cannot open key: " + path);
            // Convert runs first so the object matches the declared kind, for example a uint given
            // with DWord becomes an int.
            key.SetValue(name, Convert(value, kind), kind);
        }

        /// <summary>
        /// Değeri siler; anahtar yoksa hiçbir şey yapmaz.
        /// </summary>
        public static void Delete(string hive, string path, string name)
        {
            using RegistryKey hiveKey = BaseKey(hive);
            using RegistryKey? key = hiveKey.OpenSubKey(path, true);
            // The key is opened writable. A missing key returns quietly, and DeleteValue with
            // false ignores a missing value, so deleting twice does nothing the second time.
            if (key == null) return;
            key.DeleteValue(name, false);
        }

        /// <summary>
        /// Anahtardaki tüm değer adlarını listeler.
        /// </summary>
        public static string[] ValueNames(string hive, string path)
        {
            try
            {
                using RegistryKey hiveKey = BaseKey(hive);
                using RegistryKey? key = hiveKey.OpenSubKey(path, false);
                return key?.GetValueNames() ?? Array.Empty<string>();
            }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// For DWord, uint and long are cast to int, keeping the low 32 bits: 4294967295u becomes
        /// -1, which is the same 32-bit pattern 0xFFFFFFFF. Other inputs go through
        /// Convert.ToInt32, which throws on non-numeric or out-of-range data. QWord uses
        /// Convert.ToInt64, and every other kind passes through unchanged.
        /// </summary>
        private static object Convert(object v, RegistryValueKind kind)
            => kind switch
            {
                RegistryValueKind.DWord => v switch
                {
                    uint u => (int)u,
                    long l => (int)l,
                    _ => System.Convert.ToInt32(v),
                },
                RegistryValueKind.QWord => System.Convert.ToInt64(v),
                _ => v,
            };

        /// <summary>Registry okuma sonucunu temsil eder.</summary>
        public sealed record RegValue(bool Exists, RegistryValueKind Kind, object? Value);

        /// <summary>
        /// Registry değerini (UInt32/Int64/string/byte[]) için karşılaştırır.
        /// Karşılaştırma, mevcut değerin tipine göre yapılır.
        /// </summary>
        public static bool ValueEquals(object? current, object? target)
        {
            // A null current value, as from a failed Read, never matches, even a null target.
            if (current == null) return false;
            // Any conversion exception, such as a non-numeric string target for an int value,
            // makes the result false.
            try
            {
                switch (current)
                {
                    // DWORD data comes back as int, so the target is folded to uint and cast back.
                    // For example, a long target 4294967295 becomes uint 0xFFFFFFFF and then int
                    // -1, which matches a stored -1.
                    case int i: return i == (int)ToUInt32(target!);
                    case long l: return l == System.Convert.ToInt64(target);
                    // Strings compare ordinally and ignore case, after the target is converted
                    // with Convert.ToString.
                    case string s: return string.Equals(s, System.Convert.ToString(target), StringComparison.OrdinalIgnoreCase);
                    // Binary and multi-string values match only when the target has the same array
                    // type with equal elements in the same order.
                    case byte[] b: return target is byte[] tb && b.SequenceEqual(tb);
                    case string[] ss: return target is string[] tss && ss.SequenceEqual(tss);
                    default: return object.Equals(current, target);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Accepts signed, unsigned and string forms of a DWORD target. A long keeps only its low
        /// 32 bits, and a string that does not parse as uint falls to Convert.ToUInt32, which may
        /// throw; ValueEquals catches that.
        /// </summary>
        private static uint ToUInt32(object v)
            => v switch
            {
                int i => (uint)i,
                uint u => u,
                long l => (uint)l,
                string s when uint.TryParse(s, out var x) => x,
                _ => System.Convert.ToUInt32(v),
            };
    }
}
