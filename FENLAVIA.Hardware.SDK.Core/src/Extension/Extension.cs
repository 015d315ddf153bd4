/*
 * Converts numbers, enums, GUIDs, dates and text into big-endian byte sequences and back, mostly
 * by way of uppercase hex text. A value is formatted as hex digits and HexToBytes cuts the digits
 * into pairs; the reverse methods join bytes back into hex text before parsing it. PadLeft,
 * PadRight and SubByteArray fix the width of these sequences, and the GB2312 text methods rely on
 * them. Dates are stored one byte per field, each decimal field written as two hex-looking digits,
 * with years counted from 2000. The checksum and XOR methods fold a byte sequence into one check
 * value, and TaskDelay builds a timer-driven task for cancellable waits, while all other members
 * are stateless static extensions.
 */
namespace FENLAVIA.Hardware.SDK.Core.Extension {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;

    /// <summary>
    /// 擴充類別
    /// </summary>
    public static class Extension {
        #region IsNull

        /// <summary>
        /// 結構型別為Null
        /// </summary>
        /// <typeparam name="T"> 任何結構型別 </typeparam>
        /// <param name="nullableStruct"> 結構型別 </param>
        /// <returns> true:為Null，false:不為Null </returns>
        public static bool IsNull<T>(this Nullable<T> nullableStruct)
            where T : struct {
            return nullableStruct.HasValue == false;
        }

        /// <summary>
        /// 結構型別為Null或預設值
        /// </summary>
        /// <typeparam name="T"> 任何結構型別 </typeparam>
        /// <param name="nullableStruct">結構型別</param>
        /// <returns>true:為Null或預設值，false:不為Null且不為預設值 </returns>
        public static bool IsNullOrDefault<T>(this Nullable<T> nullableStruct)
            where T : struct {
            // The || short-circuits, so Value is read only when HasValue is true and a null input
            // never throws here.
            return nullableStruct.IsNull() || nullableStruct.Value.IsDefault();
        }

        /// <summary>
        /// 參考型別為Null
        /// </summary>
        /// <typeparam name="T">任何參考型別</typeparam>
        /// <param name="obj">參考型別</param>
        /// <returns>true:為Null，false:不為Null </returns>
        public static bool IsNull<T>(this T obj)
            where T : class {
            return obj == null;
        }

        /// <summary>
        /// 結構型別為0
        /// </summary>
        /// <typeparam name="T"> 任何結構型別 </typeparam>
        /// <param name="struct"> 結構型別 </param>
        /// <returns> true:結構值等於0，false:結構值不等於0 </returns>
        public static bool IsDefault<T>(this T @struct)
            where T : struct {
            // new T() is the all-zero default of the struct, so 0, false and Guid.Empty all count
            // as default; Equals boxes the argument and uses the struct's own equality.
            return @struct.Equals(new T());
        }

        /// <summary>
        /// DataSet為Null或無資料
        /// </summary>
        /// <param name="value"> DataSet </param>
        /// <returns> true:DataSet為Null或無資料，false:DataSet不為Null或不是無資料 </returns>
        public static bool IsNullOrNoTables(this DataSet value) {
            if (value != null) {
                // A DataSet that has tables counts as non-empty even when every one of its tables
                // has no rows.
                return value.Tables.Count <= 0;
            }
            return true;
        }

        /// <summary>
        /// DataTable為Null或無資料
        /// </summary>
        /// <param name="value"> DataTable </param>
        /// <returns> true:DataTable為Null或無資料，false:DataTable不為Null或不是無資料 </returns>
        public static bool IsNullOrNoRows(this DataTable value) {
            if (value != null) {
                // A table that has columns but no rows still counts as empty.
                return value.Rows.Count <= 0;
            }
            return true;
        }

        /// <summary>
        /// Array為Null或無資料
        /// </summary>
        /// <typeparam name="T"> 任何型別 </typeparam>
        /// <param name="value"> Array </param>
        /// <returns> true:Array為Null或無資料，false:Array不為Null或不是無資料 </returns>
        public static bool IsNullOrNoItems<T>(this IEnumerable<T> value) {
            if (value != null) {
                // Count() walks the whole sequence when it is not a collection, so a lazy or
                // one-shot source is enumerated here.
                return value.Count() <= 0;
            }
            return true;
        }

        /// <summary>
        /// 是否為數字
        /// </summary>
        /// <param name="text"> 資料 </param>
        /// <returns> true:是數字，false:不是數字 </returns>
        public static bool IsNumber(this string text) {
            // Null, empty and whitespace-only text all return false before the regex runs.
            if (String.IsNullOrWhiteSpace(text)) {
                return false;
            }
            text = text.Trim();
            // After trimming the text is non-empty, so the pattern passes only strings made wholly
            // of ASCII digits: " 12 " passes, while "-1", "1.5" and "1 2" fail.
            return Regex.IsMatch(text, "^[0-9]*$");
        }

        /// <summary>
        /// 檢查Array指定位置的值，是否與預期的相符
        /// </summary>
        /// <typeparam name="T"> 任何型別 </typeparam>
        /// <param name="collection"> 集合 </param>
        /// <param name="valuesWithIndex"> 期望的值與位置對應 </param>
        /// <returns> true:符合期望，false:不符合期望 </returns>
        public static bool IsExpectedValueOnRightIndex<T>(this IEnumerable<T> collection, Dictionary<int, T> valuesWithIndex)
            where T : struct {
            // The sequence is copied once so each expected index can be looked up by position. A
            // key outside the list throws ArgumentOutOfRangeException, and an empty dictionary
            // returns true.
            var data = collection.ToList();
            foreach (var valueWithIndex in valuesWithIndex) {
                if (data[valueWithIndex.Key].Equals(valueWithIndex.Value) == false) {
                    return false;
                }
            }

            return true;
        }

        #endregion

        /// <summary>
        ///     Returns a task which delays by a given number of milliseconds
        /// </summary>
        /// <param name="milliseconds">The number of milliseconds to delay by</param>
        /// <param name="cancellationToken">Allows delay to be terminated prematurely</param>
        /// <returns>Task</returns>
        public static Task TaskDelay(this int milliseconds, CancellationToken? cancellationToken = null) {
            // The returned task is completed from the timer callback, not on the caller's thread.
            var tcs = new TaskCompletionSource<object>();

            #region .NET 4.0 Work

            var sw = new Stopwatch();
            // The timer ticks every millisecond on a thread-pool thread, while the Stopwatch
            // measures the delay. The task therefore ends on the first tick after the requested
            // time has passed, and a zero or negative value ends it on the first tick.
            var timer = new System.Timers.Timer(1.0) {AutoReset = true};
            timer.Elapsed += (sender, e) => {
                // Cancellation is only noticed on a tick; a null token means the delay can end
                // only by time.
                if (cancellationToken.HasValue) {
                    if (cancellationToken.Value.IsCancellationRequested) {
                        sw.Stop();
                        timer.Stop();
                        timer.Dispose();
                        tcs.TrySetCanceled();
                        return;
                    }
                }

                if (sw.ElapsedMilliseconds >= milliseconds) {
                    sw.Stop();
                    timer.Stop();
                    timer.Dispose();

                    tcs.TrySetResult(null);
                }
            };
            // The timer starts before the Stopwatch, so a tick that arrives first reads zero
            // elapsed time and waits for the next tick.
            timer.Start();
            sw.Start();

            #endregion

            return tcs.Task;
        }

        /// <summary>
        /// 指定Boolean型值轉換到Int32型值
        /// </summary>
        /// <param name="value">指定Boolean型值</param>
        /// <returns>true:1，false:0</returns>
        public static int ToInt32(this bool value) {
            return value ? 1 : 0;
        }

        /// <summary>
        /// 指定Boolean型值轉換到Byte型值
        /// </summary>
        /// <param name="value">指定開關</param>
        /// <returns>true:1，false:0</returns>
        public static byte ToByte(this bool value) {
            // Convert.ToByte(bool) gives 1 for true and 0 for false, matching ToInt32 on a bool.
            return Convert.ToByte(value);
        }

        /// <summary>
        /// 指定byte轉換到Boolean型值
        /// </summary>
        /// <param name="byte">8-bit表示的無符號二進制</param>
        /// <returns>true:1，false:其他值</returns>
        public static bool ToBoolean(this byte @byte) {
            // Only exactly 1 maps to true, so 2 or 0xFF give false, unlike ToBoolean on an int,
            // which accepts any positive value.
            return @byte == 1;
        }

        /// <summary>
        /// 指定byte轉到指定枚舉元素
        /// </summary>
        /// <param name="byte">指定枚舉序號</param>
        /// <typeparam name="TEnum">指定枚舉類型</typeparam>
        /// <returns>指定枚舉類別對應的值</returns>
        public static TEnum ToEnum<TEnum>(this byte @byte)
            where TEnum : struct {
            // The check is made against the enum's underlying type because a boxed byte can only
            // be unboxed to an enum backed by byte. Any byte is accepted, whether or not a member
            // is defined for it.
            if (Enum.GetUnderlyingType(typeof(TEnum)) == typeof(byte)) {
                return (TEnum)(object)@byte;
            }

            throw new Exception("Enumeration is not based on System.Byte");
        }

        /// <summary>
        /// 指定byte轉到16進制字串
        /// </summary>
        /// <param name="byte">8-bit表示的無符號二進制</param>
        /// <returns>指定byte在16進制的字串</returns>
        public static string ToHexString(this byte @byte) {
            // Base-16 Convert.ToString gives lowercase digits with no padding, so 10 gives "a" and
            // 255 gives "ff". The int and uint overloads instead give uppercase with at least two
            // digits.
            return Convert.ToString(@byte, 16);
        }

        /// <summary>
        /// 枚舉類型轉到Int32類型
        /// </summary>
        /// <param name="value">枚舉類型</param>
        /// <returns>枚舉類型轉到Int32類型值</returns>
        public static int ToInt32(this Enum value) {
            // Convert.ToInt32 reads the enum's underlying value, and one that does not fit an
            // Int32 throws OverflowException.
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// 指定Int32型值轉換到Boolean型值
        /// </summary>
        /// <param name="value">指定Int32型值</param>
        /// <returns>true:大於0，false:小於或等於0</returns>
        public static bool ToBoolean(this int value) {
            // Zero and negative numbers both give false.
            return value > 0;
        }

        /// <summary>
        /// 指定Int32型值轉換到Byte型陣列，固定長度，沒有拆成小端模式
        /// </summary>
        /// <param name="value">需要轉換的值</param>
        /// <param name="totalWidth">需求寬度</param>
        /// <returns>指定Int32型值轉換到Byte型陣列，固定長度，將長度不足的補足</returns>
        public static IEnumerable<byte> ToBytes(this int value, int totalWidth) {
            // PadLeft only adds leading zeros, so 5 with width 3 gives 00 00 05. When the value
            // already needs more bytes than totalWidth, the longer sequence is returned unchanged.
            return value.ToBytes().PadLeft(totalWidth);
        }

        /// <summary>
        /// 指定UInt32型值轉換到Byte型陣列，固定長度，沒有拆成小端模式
        /// </summary>
        /// <param name="value">需要轉換的值</param>
        /// <param name="totalWidth">需求寬度</param>
        /// <returns>指定UInt32型值轉換到Byte型陣列，固定長度，將長度不足的補足</returns>
        public static IEnumerable<byte> ToBytes(this uint value, int totalWidth) {
            return value.ToBytes().PadLeft(totalWidth);
        }

        /// <summary>
        /// 指定UInt16型值轉換到Byte型陣列，固定長度，沒有拆成小端模式
        /// </summary>
        /// <param name="value">需要轉換的值</param>
        /// <param name="totalWidth">需求寬度</param>
        /// <returns>指定UInt16型值轉換到Byte型陣列，固定長度，將長度不足的補足</returns>
        public static IEnumerable<byte> ToBytes(this ushort value, int totalWidth) {
            return ((uint)value).ToBytes(totalWidth);
        }

        /// <summary>
        /// 指定Int32型值轉換到Byte型陣列，沒有拆成小端模式
        /// </summary>
        /// <param name="value">需要轉換的值</param>
        /// <returns>沒有拆成小端模式的Int32型值轉換結果</returns>
        public static IEnumerable<byte> ToBytes(this int value) {
            // Bytes come out most significant first with no leading zero bytes. For example, 255
            // gives "FF" and one byte, while 256 gives "100", which HexToBytes pads to "0100" and
            // returns as 01 00. A negative value prints as eight hex digits, so -1 gives FF FF FF
            // FF.
            return value.ToHexString().HexToBytes();
        }

        /// <summary>
        /// 指定UInt32型值轉換到Byte型陣列，沒有拆成小端模式
        /// </summary>
        /// <param name="value">需要轉換的值</param>
        /// <returns>沒有拆成小端模式的UInt32型值轉換結果</returns>
        public static IEnumerable<byte> ToBytes(this uint value) {
            return value.ToHexString().HexToBytes();
        }

        /// <summary>
        /// 指定Int32型值轉換到16進制字串
        /// </summary>
        /// <param name="input">指定輸入值</param>
        /// <returns>指定Int32型值進制字串</returns>
        public static string ToHexString(this int input) {
            // "X2" sets a minimum of two uppercase digits, not exactly two: 10 gives "0A" and 4660
            // gives "1234".
            return input.ToString("X2");
        }

        /// <summary>
        /// 指定UInt32型值轉換到16進制字串
        /// </summary>
        /// <param name="input">指定輸入值</param>
        /// <returns>指定UInt32型值的16進制字串</returns>
        public static string ToHexString(this uint input) {
            return input.ToString("X2");
        }

        /// <summary>
        /// 指定Decimal型值轉換到Int32型值
        /// </summary>
        /// <param name="value">指定Decimal型值</param>
        /// <returns>Decimal型值轉Int32型值轉換結果</returns>
        public static int ToInt32(this decimal value) {
            // Convert.ToInt32(double) rounds to the nearest integer, with ties going to even, so
            // 2.5 gives 2 and 3.5 gives 4. A value outside the Int32 range throws
            // OverflowException.
            return Convert.ToInt32(Convert.ToDouble(value));
        }

        /// <summary>
        /// 指定Decimal型值轉換到Byte型陣列，固定長度
        /// </summary>
        /// <param name="value">Decimal型值</param>
        /// <param name="decimalPlaces">小數位數</param>
        /// <param name="totalWidth">需求寬度</param>
        /// <returns>Decimal型值轉換到Byte型陣列的結果</returns>
        public static IEnumerable<byte> ToBytes(this decimal value, int decimalPlaces, int totalWidth) {
            // The value is scaled to a whole count of its smallest unit and any remaining fraction
            // is cut off. For example, 12.345 with 2 places becomes 1234 (0x4D2), which with width
            // 4 gives 00 00 04 D2. The cast to uint throws OverflowException when the scaled value
            // is negative or above UInt32.MaxValue.
            return ((uint)(value * (decimal)Math.Pow(10, decimalPlaces))).ToBytes(totalWidth);
        }

        /// <summary>
        /// 指定Double型值轉換到Byte型陣列，固定長度
        /// </summary>
        /// <param name="value">Double型值</param>
        /// <param name="doublePlaces">小數位數</param>
        /// <param name="totalWidth">需求寬度</param>
        /// <returns>Double型值轉換到Byte型陣列的結果</returns>
        public static IEnumerable<byte> ToBytes(this double value, int doublePlaces, int totalWidth) {
            // The int cast drops the fraction toward zero, so -1.239 with 2 places becomes -123. A
            // negative result is written as its four two's-complement bytes before padding.
            return ((int)(value * Math.Pow(10, doublePlaces))).ToBytes(totalWidth);
        }

        /// <summary>
        /// 指定Guid類型轉換到Byte型陣列
        /// </summary>
        /// <param name="guid">Guid類型的值</param>
        /// <returns>Guid類型轉換到Byte型陣列的結果</returns>
        public static IEnumerable<byte> ToBytes(this Guid guid) {
            // The "n" format gives 32 hex digits with no hyphens, so the 16 bytes follow the
            // GUID's text order, not the order returned by Guid.ToByteArray.
            return guid.ToString("n").HexToBytes();
        }

        /// <summary>
        /// DateTime型值轉換到BCD表示的年月日3個位元組
        /// </summary>
        /// <param name="time">時間值</param>
        /// <returns>轉成BCD表示的年月日3個位元組的結果</returns>
        public static IEnumerable<byte> ToDateByte(this DateTime time) {
            // Each decimal field is printed in base ten and those digits are read back as hex,
            // putting one digit in each nibble: month 12 becomes 0x12 and day 31 becomes 0x31. The
            // year is stored as its distance from 2000. A distance of 100 or more gives three
            // digits, and the byte cast then keeps only the low eight bits of the parsed value.
            var y = (byte)Convert.ToInt32(Math.Abs(time.Year - 2000).ToString(), 16);
            var m = (byte)Convert.ToInt32(time.Month.ToString(), 16);
            var d = (byte)Convert.ToInt32(time.Day.ToString(), 16);

            return new List<byte>() {
                y,
                m,
                d
            };
        }

        /// <summary>
        /// DateTime型值轉換到BCD表示的年月日時分秒6個位元組
        /// </summary>
        /// <param name="time">時間值</param>
        /// <returns>轉成BCD表示的年月日時分秒6個位元組的結果</returns>
        public static IEnumerable<byte> ToDateTimeByte(this DateTime time) {
            // Uses the same digit-as-hex encoding as ToDateByte and appends hours, minutes and
            // seconds. The list always holds six bytes in year-to-second order, the layout that
            // ToDateTime reads back.
            var y = (byte)Convert.ToInt32(Math.Abs(time.Year - 2000).ToString(), 16);
            var m = (byte)Convert.ToInt32(time.Month.ToString(), 16);
            var d = (byte)Convert.ToInt32(time.Day.ToString(), 16);
            var hh = (byte)Convert.ToInt32(time.Hour.ToString(), 16);
            var mm = (byte)Convert.ToInt32(time.Minute.ToString(), 16);
            var ss = (byte)Convert.ToInt32(time.Second.ToString(), 16);

            return new List<byte>() {
                y,
                m,
                d,
                hh,
                mm,
                ss
            };
        }

        /// <summary>
        /// 16進制字串轉換到Byte型陣列
        /// </summary>
        /// <param name="hexString">需要轉換的值</param>
        /// <returns>16進制字串轉換到Byte型陣列的結果，會自動把長度補齊成2的倍數</returns>
        public static IEnumerable<byte> HexToBytes(this string hexString) {
            // Null and empty input throw before any spaces are removed. Text made only of spaces
            // passes this check and yields an empty list.
            if (string.IsNullOrEmpty(hexString)) {
                throw new ArgumentNullException("hexString");
            }

            hexString = hexString.Replace(" ", "");
            int len = hexString.Length;
            if (len % 2 > 0) // 注意，1HEX字元 = 4 bit
            {
                // An odd count gets one leading '0' so that the first digit stands alone: "A12"
                // becomes "0A12" and gives 0A 12. Any character that is not a hex digit makes
                // Convert.ToByte throw FormatException.
                hexString = hexString.PadLeft(len + 1, '0');
                len++;
            }

            var result = new List<byte>();
            for (int i = 0; i < len / 2; i++) {
                result.Add(Convert.ToByte(hexString.Substring(2 * i, 2), 16));
            }

            return result;
        }

        /// <summary>
        /// 數字String轉換到Byte型陣列，BCD碼轉換用，沒拆成小端模式
        /// </summary>
        /// <param name="decString">需要轉換的數字String</param>
        /// <returns>數字String轉換到Byte型陣列的結果</returns>
        public static IEnumerable<byte> ToBCDBytes(this string decString) {
            // Convert.ToByte(char) takes each character's UTF-16 code value, one byte per
            // character, so "12" gives 31 32. A character whose code exceeds 255 throws
            // OverflowException.
            var data = new List<byte>();
            foreach (char c in decString) {
                data.Add(Convert.ToByte(c));
            }

            return data;
        }

        /// <summary>
        /// 文字轉GB碼(GB2312)，並將內容物長度固定指定長度，將長度不足的補足(向左填空白)，而大於的會截掉(向左截短)
        /// </summary>
        /// <param name="string">需要轉換的字串</param>
        /// <param name="length">指定長度</param>
        /// <returns>任何型別文字轉換到Byte型陣列的結果，固定長度</returns>
        public static IEnumerable<byte> ToGBKPadOrSplitLeft(this string @string, int length) {
            // GB2312 encodes ASCII as one byte and Chinese characters as two, so length counts
            // bytes, not characters. Shorter input gets leading zero bytes from PadLeft.
            byte[] bytes = Encoding.GetEncoding("GB2312").GetBytes(@string);
            if (bytes.Length <= length) {
                return bytes.PadLeft(length);
            }

            // Longer input keeps its last length bytes, dropping bytes from the front.
            return bytes.SubByteArray(bytes.Length - length, length);
        }

        /// <summary>
        /// 文字轉GB碼(GB2312)，並將內容物長度固定指定長度，將長度不足的補足(向右填空白)，而大於的會截掉(向右截短)
        /// </summary>
        /// <param name="string">需要轉換的字串</param>
        /// <param name="length">指定長度</param>
        /// <returns>任何型別文字轉換到Byte型陣列的結果，固定長度</returns>
        public static IEnumerable<byte> ToGBKPadOrSplitRight(this string @string, int length) {
            byte[] bytes = Encoding.GetEncoding("GB2312").GetBytes(@string);
            if (bytes.Length <= length) {
                // Shorter input gets trailing zero bytes, and longer input keeps its first length
                // bytes.
                return bytes.PadRight(length);
            }

            return bytes.SubByteArray(0, length);
        }

        /// <summary>
        /// 位元組陣列轉換到16進制字串
        /// </summary>
        /// <param name="bytes">需要轉換的位元組陣列值</param>
        /// <returns>轉換的位元組陣列到任何型別字串的結果</returns>
        public static string ToHexString(this IEnumerable<byte> bytes) {
            // A null sequence gives an empty string instead of throwing. Each byte becomes exactly
            // two uppercase digits with no separator, so 0A FF gives "0AFF".
            if (bytes == null) {
                return string.Empty;
            }

            var values = bytes.ToList();
            var sb = new StringBuilder();
            for (int data = 0; data < values.Count; data++) {
                sb.AppendFormat("{0:X2}", values[data]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// 位元組陣列轉換到16進制字串
        /// </summary>
        /// <param name="bytes">需要轉換的位元組陣列值</param>
        /// <returns>轉換的位元組陣列到任何型別字串的結果</returns>
        public static string ToHexStringWithSpace(this IEnumerable<byte> bytes) {
            if (bytes == null) {
                return string.Empty;
            }

            var values = bytes.ToList();
            var sb = new StringBuilder();
            for (int data = 0; data < values.Count; data++) {
                // Every byte, the last one included, is followed by a space, so a non-empty result
                // ends in a trailing space.
                sb.AppendFormat("{0:X2} ", values[data]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// 位元組陣列轉換到Int32型值
        /// </summary>
        /// <param name="bytes">需要轉換的位元組陣列值</param>
        /// <returns>位元組陣列到Int32型值的結果</returns>
        public static int ToInt32(this IEnumerable<byte> bytes) {
            // A null input returns 0. Otherwise the bytes are read big-endian by joining their hex
            // digits and parsing the text in base 16, so 01 00 gives 256.
            if (bytes == null) {
                return 0;
            }

            var values = bytes.ToList();
            var sb = new StringBuilder();
            for (int data = 0; data < values.Count; data++) {
                sb.AppendFormat("{0:X2}", values[data]);
            }

            // Base-16 parsing accepts up to eight digits and reads them as two's complement, so FF
            // FF FF FF gives -1, while a fifth byte throws OverflowException.
            return Convert.ToInt32(sb.ToString(), 16);
        }

        /// <summary>
        /// 位元組陣列轉換到UInt32型值
        /// </summary>
        /// <param name="bytes">需要轉換的位元組陣列值</param>
        /// <returns>位元組陣列到UInt32型值的結果</returns>
        public static uint ToUInt32(this IEnumerable<byte> bytes) {
            if (bytes == null) {
                return 0;
            }

            var values = bytes.ToList();
            var sb = new StringBuilder();
            for (int data = 0; data < values.Count; data++) {
                sb.AppendFormat("{0:X2}", values[data]);
            }

            // Uses the same join as ToInt32 but parses it unsigned, so FF FF FF FF gives
            // 4294967295; more than four bytes throw OverflowException.
            return Convert.ToUInt32(sb.ToString(), 16);
        }

        /// <summary>
        /// 位元組陣列轉換到Decimal型值
        /// </summary>
        /// <param name="bytes">需要轉換的位元組陣列值</param>
        /// <param name="decimalPlaces">小數位數</param>
        /// <returns>位元組陣列到Decimal型值的結果</returns>
        public static decimal ToDecimal(this IEnumerable<byte> bytes, int decimalPlaces) {
            // The bytes are read as an unsigned count of the smallest unit and divided by ten to
            // the power decimalPlaces, reversing the decimal ToBytes. For example, 00 00 04 D2
            // with 2 places gives 12.34. The division runs in double before the result is
            // converted to decimal.
            return Convert.ToDecimal(Convert.ToDouble(bytes.ToUInt32()) / Math.Pow(10, decimalPlaces));
        }

        /// <summary>
        /// 指定代表年月日時分秒6個位元組的轉換(若上層形式為6個byte以上，僅取最前的6個byte)
        /// </summary>
        /// <param name="bytes">代表年月日時分秒6個位元組</param>
        /// <returns>指定年月日時分秒6個位元組轉換到DateTime</returns>
        public static DateTime ToDateTime(this IEnumerable<byte> bytes) {
            // The list is a copy, so masking its entries leaves the caller's bytes unchanged. At
            // least six bytes are needed or the indexer throws, and bytes after the sixth are
            // ignored.
            var data = bytes.ToList();
            // Before decoding, the month byte keeps only its low five bits and the day byte its
            // low seven bits.
            data[1] = (byte)(data[1] & (0x1F));
            data[2] = (byte)(data[2] & (0x7F));
            // Each byte is written as two hex digits and parsed as decimal, undoing the
            // ToDateTimeByte encoding: 0x12 gives 12. A nibble above 9 produces a letter, as in
            // "1A", which makes int.Parse throw FormatException. A field out of range makes the
            // DateTime constructor throw ArgumentOutOfRangeException.
            var y = int.Parse($"{data[0]:X2}");
            var m = int.Parse($"{data[1]:X2}");
            var d = int.Parse($"{data[2]:X2}");
            var hh = int.Parse($"{data[3]:X2}");
            var mm = int.Parse($"{data[4]:X2}");
            var ss = int.Parse($"{data[5]:X2}");

            return new DateTime(2000 + y, m, d, hh, mm, ss);
        }

        /// <summary>
        /// 指定代表年月2個位元組或年月日3個位元組的轉換
        /// </summary>
        /// <param name="bytes">代表年月日2或3個位元組</param>
        /// <returns>指定年月日2或3個位元組轉換到DateTime</returns>
        public static DateTime ToDate(this IEnumerable<byte> bytes) {
            var data = bytes.ToList();
            var y = int.Parse($"{data[0]:X2}");
            var m = int.Parse($"{data[1]:X2}");
            // A two-byte input gives only a year and month, so the day defaults to 1. A third byte
            // is read as the day using the same digit decoding.
            var d = data.Count == 2 ? 1 : int.Parse($"{data[2]:X2}");

            return new DateTime(2000 + y, m, d);
        }

        /// <summary>
        /// Byte陣列截段
        /// </summary>
        /// <param name="bytes">需要截段的Byte陣列</param>
        /// <param name="Index">起始位置</param>
        /// <param name="Length">需要截段的長度</param>
        /// <returns>Byte陣列截段的結果</returns>
        public static IEnumerable<byte> SubByteArray(this IEnumerable<byte> bytes, int Index, int Length) {
            // Copies into a new array, so the result never shares storage with the source.
            // Buffer.BlockCopy throws ArgumentException when Index plus Length runs past the end
            // of the source.
            byte[] newBytes = new byte[Length];
            Buffer.BlockCopy(bytes.ToArray(), Index, newBytes, 0, Length);
            return newBytes;
        }

        /// <summary>
        /// 垫左补零，使得返回值长度是固定的
        /// </summary>
        /// <param name="bytes">需要处理的Byte陣列</param>
        /// <param name="length">长度</param>
        /// <returns>补零后的结果</returns>
        public static IEnumerable<byte> PadLeft(this IEnumerable<byte> bytes, int length) {
            if (bytes == null) {
                throw new ArgumentNullException("bytes");
            }

            // The pad count is length minus the current count. When that is zero or negative no
            // bytes are added and the input is returned whole, never cut.
            int len = bytes.Count();
            var data = new List<byte>();
            for (int i = 0; i < length - len; i++) {
                data.Add(0);
            }

            data.AddRange(bytes);

            return data;
        }

        /// <summary>
        /// 垫右补零，使得返回值长度是固定的
        /// </summary>
        /// <param name="bytes">需要处理的Byte陣列</param>
        /// <param name="length">长度</param>
        /// <returns>补零后的结果</returns>
        public static IEnumerable<byte> PadRight(this IEnumerable<byte> bytes, int length) {
            if (bytes == null) {
                throw new ArgumentNullException("bytes");
            }

            int len = bytes.Count();
            var data = new List<byte>();
            data.AddRange(bytes);
            for (int i = 0; i < length - len; i++) {
                data.Add(0);
            }

            return data;
        }

        /// <summary>
        /// 垫右某值，使得返回值长度是固定的
        /// </summary>
        /// <param name="bytes">需要处理的Byte陣列</param>
        /// <param name="length">长度</param>
        /// <param name="byte">以某值的byte进行补长</param>
        /// <returns>补值后的结果</returns>
        public static IEnumerable<byte> PadRight(this IEnumerable<byte> bytes, int length, byte @byte) {
            // A null sequence makes Count() throw ArgumentNullException. As with the other pads,
            // an input already longer than length is returned unchanged.
            int len = bytes.Count();
            var data = new List<byte>();
            data.AddRange(bytes);
            for (int i = 0; i < length - len; i++) {
                data.Add(@byte);
            }

            return data;
        }

        /// <summary>
        /// 校驗和
        /// </summary>
        /// <param name="bytes">需要校驗的Byte陣列</param>
        /// <returns>校驗結果</returns>
        public static byte CheckSum(this IEnumerable<byte> bytes) {
            // The sum accumulates in an int, and subtracting its low byte from 0xFF gives the
            // ones' complement. For example, 01 02 sums to 3 and yields 0xFC, and an empty
            // sequence yields 0xFF.
            var sum = bytes.Aggregate(0x00, (current, data) => current + data);
            return Convert.ToByte(0xFF - (sum & 0xFF));
        }

        /// <summary>
        /// 校驗和(16位)
        /// </summary>
        /// <param name="bytes">需要校驗的Byte陣列</param>
        /// <returns>校驗結果</returns>
        public static ushort CheckSum16Bit(this IEnumerable<byte> bytes) {
            // Takes the same ones' complement over the low sixteen bits, so 01 02 yields 0xFFFC
            // and an empty sequence yields 0xFFFF.
            var sum = bytes.Aggregate(0x0000, (current, data) => current + data);
            return Convert.ToUInt16(0xFFFF - (sum & 0xFFFF));
        }

        /// <summary>
        /// 讀卡機專用.計算校驗和(BCC checksum algorithm【Longitudinal Redundancy Checksum】)
        /// </summary>
        /// <param name="bytes">校驗的Byte陣列</param>
        /// <returns>校驗結果</returns>
        public static byte CardReaderCheckSum(this IEnumerable<byte> bytes) {
            // 取得總合的最後兩個位元
            return Convert.ToByte(bytes.Aggregate(0x00, (current, data) => current + data) & 0xFF);
        }

        /// <summary>
        /// 讀卡機專用.計算異或 (XOR)
        /// </summary>
        /// <param name="bytes">校驗的Byte陣列 (至少需含2 byte)</param>
        /// <returns>校驗結果</returns>
        public static byte CardReaderCheckXor(this IEnumerable<byte> bytes) {
            // An input that is already a byte[] is used as it is, without copying.
            var data = bytes as byte[] ?? bytes.ToArray();
            // The first two bytes seed the result, so fewer than two bytes throw
            // IndexOutOfRangeException. The rest are folded in one by one, so 01 02 04 gives 0x07.
            byte result = (byte)(data[0] ^ data[1]);
            for (int i = 2; i < data.Length; i++) {
                result ^= data[i];
            }

            return result;
        }
    }
}
