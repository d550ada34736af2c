using System;

namespace FTM.Data.DF.Utils
{
    /// <summary>
    /// Provides methods to cast an boxed <see cref="System.Int64" /> number to the <see cref="System.Int64" />, <see cref="System.Int32" />, <see cref="System.Int16" />, <see cref="System.SByte" />, <see cref="System.UInt64" />, <see cref="System.UInt32" />, <see cref="System.UInt16" />, <see cref="System.Byte" />, <see cref="System.Boolean" />.
    /// </summary>
    public static class IntegralUnboxing
    {
        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.Int64" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.Int64" /> as <see cref="System.Object" /></param>
        /// <returns><see cref="System.Int64" /> number as <see ref="System.Int64" /> structure</returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static Int64 ToInt64(this object boxedVal)
        {
            // Null throws ArgumentNullException. Use ToNInt64 or FromDbToNInt64 when null is
            // allowed.
            if (boxedVal == null)
                throw new ArgumentNullException("'boxedVal' is null");

            // Convert.ToInt64 would return the character code, e.g. 65 for 'A'. Characters are
            // rejected instead.
            if (boxedVal is Char) //Char has bigger capacity... It's unexpected to cast it to integral...
                throw new InvalidCastException("'boxedVal' is a character");

            try
            {
                // Strings are parsed and floating values are rounded. Only FormatException is
                // rewrapped, so overflow still throws OverflowException to the caller.
                return Convert.ToInt64(boxedVal);
            }
            catch (FormatException ex)
            {
                throw new InvalidCastException("'boxedVal' couldn't be casted to Int64", ex);
            }
        }


        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.UInt64" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.UInt64" /> as <see cref="System.Object" /></param>
        /// <returns><see cref="System.UInt64" /> number as <see ref="System.UInt64" /> structure</returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static UInt64 ToUInt64(this object boxedVal)
        {
            if (boxedVal == null)
                throw new ArgumentNullException("'boxedVal' is null");

            if (boxedVal is Char) //Char has bigger capacity... It's unexpected to cast it to integral...
                throw new InvalidCastException("'boxedVal' is a character");

            try
            {
                // A negative value throws OverflowException, which is not caught here.
                return Convert.ToUInt64(boxedVal);
            }
            catch (FormatException ex)
            {
                throw new InvalidCastException("'boxedVal' couldn't be casted to Int64", ex);
            }

        }

        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.Int32" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.Int32" /> as <see cref="System.Object" /></param>
        /// <returns><see cref="System.Int32" /> number as <see ref="System.Int32" /> structure</returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static Int32 ToInt32(this object boxedVal)
        {
            if (boxedVal == null)
                throw new ArgumentNullException("'boxedVal' is null");

            if (boxedVal is Char) //Char has bigger capacity... It's unexpected to cast it to integral...
                throw new InvalidCastException("'boxedVal' is a character");

            try
            {
                // Out-of-range values do not throw here. They fall through to the handler below.
                return Convert.ToInt32(boxedVal);
            }
            catch (FormatException ex)
            {
                throw new InvalidCastException("'boxedVal' couldn't be casted to Int64", ex);
            }
            catch (OverflowException)
            {
                // In an unchecked context the cast keeps the low 32 bits: 4294967297 gives 1, and
                // 3000000000 gives -1294967296.
                return (Int32)ToInt64(boxedVal);
            }
        }

        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.UInt32" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.UInt32" /> as <see cref="System.Object" /></param>
        /// <returns><see cref="System.UInt32" /> number as <see ref="System.UInt32" /> structure</returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static UInt32 ToUInt32(this object boxedVal)
        {
            if (boxedVal == null)
                throw new ArgumentNullException("'boxedVal' is null");

            if (boxedVal is Char) //Char has bigger capacity... It's unexpected to cast it to integral...
                throw new InvalidCastException("'boxedVal' is a character");

            try
            {
                return Convert.ToUInt32(boxedVal);
            }
            catch (FormatException ex)
            {
                throw new InvalidCastException("'boxedVal' couldn't be casted to Int64", ex);
            }
            catch (OverflowException)
            {
                // The retry goes through ToUInt64, so negative values still throw
                // OverflowException. 4294967296 gives 0.
                return (UInt32)ToUInt64(boxedVal);
            }
        }

        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.Int16" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.Int16" /> as <see cref="System.Object" /></param>
        /// <returns><see cref="System.Int16" /> number as <see ref="System.Int16" /> structure</returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static Int16 ToInt16(this object boxedVal)
        {
            if (boxedVal == null)
                throw new ArgumentNullException("'boxedVal' is null");

            if (boxedVal is Char) //Char has bigger capacity... It's unexpected to cast it to integral...
                throw new InvalidCastException("'boxedVal' is a character");

            try
            {
                return Convert.ToInt16(boxedVal);
            }
            catch (FormatException ex)
            {
                throw new InvalidCastException("'boxedVal' couldn't be casted to Int64", ex);
            }
            catch (OverflowException)
            {
                // Keeps the low 16 bits when unchecked: 70000 gives 4464.
                return (Int16)ToInt64(boxedVal);
            }
        }

        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.UInt16" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.UInt16" /> as <see cref="System.Object" /></param>
        /// <returns><see cref="System.UInt16" /> number as <see ref="System.UInt16" /> structure</returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static UInt16 ToUInt16(this object boxedVal)
        {
            if (boxedVal == null)
                throw new ArgumentNullException("'boxedVal' is null");

            if (boxedVal is Char) //Char has bigger capacity... It's unexpected to cast it to integral...
                throw new InvalidCastException("'boxedVal' is a character");

            try
            {
                return Convert.ToUInt16(boxedVal);
            }
            catch (FormatException ex)
            {
                throw new InvalidCastException("'boxedVal' couldn't be casted to Int64", ex);
            }
            catch (OverflowException)
            {
                // Negative values still throw through ToUInt64. 65536 gives 0.
                return (UInt16)ToUInt64(boxedVal);
            }
        }

        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.SByte" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.SByte" /> as <see cref="System.Object" /></param>
        /// <returns><see cref="System.SByte" /> number as <see ref="System.SByte" /> structure</returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static SByte ToSByte(this object boxedVal)
        {
            if (boxedVal == null)
                throw new ArgumentNullException("'boxedVal' is null");

            if (boxedVal is Char) //Char has bigger capacity... It's unexpected to cast it to integral...
                throw new InvalidCastException("'boxedVal' is a character");

            try
            {
                return Convert.ToSByte(boxedVal);
            }
            catch (FormatException ex)
            {
                throw new InvalidCastException("'boxedVal' couldn't be casted to Int64", ex);
            }
            catch (OverflowException)
            {
                // Keeps the low 8 bits when unchecked: 200 gives -56.
                return (SByte)ToInt64(boxedVal);
            }
        }

        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.Byte" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.Byte" /> as <see cref="System.Object" /></param>
        /// <returns><see cref="System.Byte" /> number as <see ref="System.Byte" /> structure</returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static Byte ToByte(this object boxedVal)
        {
            if (boxedVal == null)
                throw new ArgumentNullException("'boxedVal' is null");

            if (boxedVal is Char) //Char has bigger capacity... It's unexpected to cast it to integral...
                throw new InvalidCastException("'boxedVal' is a character");

            try
            {
                return Convert.ToByte(boxedVal);
            }
            catch (FormatException ex)
            {
                throw new InvalidCastException("'boxedVal' couldn't be casted to Int64", ex);
            }
            catch (OverflowException)
            {
                // Negative values still throw through ToUInt64. 300 gives 44.
                return (Byte)ToUInt64(boxedVal);
            }
        }
        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.Int64" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.Int64" /> as <see cref="System.Object" /></param>
        /// <returns>Nullable<see cref="System.Int64" /> number as <see ref="System.Int64" /> structure/></returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static Int64? ToNInt64(this object boxedVal)
        {
            // Only null maps to null. DBNull.Value reaches Convert and throws
            // InvalidCastException.
            if (boxedVal == null)
                return null;

            return ToInt64(boxedVal);
        }

        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.Int64" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.Int64" /> or DBNull.Value as <see cref="System.Object" /></param>
        /// <returns>Nullable<see cref="System.Int64" /> number as <see ref="System.Int64" /> structure/></returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static Int64? FromDbToNInt64(this object boxedVal)
        {
            // Both null and DBNull.Value map to null, so this fits values read from a data reader.
            if (boxedVal == null || DBNull.Value.Equals(boxedVal))
                return null;

            return ToInt64(boxedVal);
        }
        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.UInt64" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.UInt64" /> as <see cref="System.Object" /></param>
        /// <returns>Nullable<see cref="System.UInt64" /> number as <see ref="System.UInt64" /> structure/></returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static UInt64? ToNUInt64(this object boxedVal)
        {
            if (boxedVal == null)
                return null;

            return ToUInt64(boxedVal);
        }

        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.Int32" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.Int32" /> or DBNull.Value as <see cref="System.Object" /></param>
        /// <returns>Nullable<see cref="System.Int32" /> number as <see ref="System.Int32" /> structure/></returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static Int32? FromDbToNInt32(this object boxedVal)
        {
            // As FromDbToNInt64, but wraps through ToInt32, including its low-bits fallback.
            if (boxedVal == null || DBNull.Value.Equals(boxedVal))
                return null;

            return ToInt32(boxedVal);
        }


        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.Int32" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.Int32" /> as <see cref="System.Object" /></param>
        /// <returns>Nullable<see cref="System.Int32" /> number as <see ref="System.Int32" /> structure/></returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static Int32? ToNInt32(this object boxedVal)
        {
            if (boxedVal == null)
                return null;

            return ToInt32(boxedVal);
        }

        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.UInt32" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.UInt32" /> as <see cref="System.Object" /></param>
        /// <returns>Nullable<see cref="System.UInt32" /> number as <see ref="System.UInt32" /> structure/></returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static UInt32? ToNUInt32(this object boxedVal)
        {
            if (boxedVal == null)
                return null;

            return ToUInt32(boxedVal);
        }
        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.Int16" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.Int16" /> as <see cref="System.Object" /></param>
        /// <returns>Nullable<see cref="System.Int16" /> number as <see ref="System.Int16" /> structure/></returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static Int16? ToNInt16(this object boxedVal)
        {
            if (boxedVal == null)
                return null;

            return ToInt16(boxedVal);
        }

        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.UInt16" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.UInt16" /> as <see cref="System.Object" /></param>
        /// <returns>Nullable<see cref="System.UInt16" /> number as <see ref="System.UInt16" /> structure/></returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static UInt32? ToNUInt16(this object boxedVal)
        {
            if (boxedVal == null)
                return null;

            return ToUInt16(boxedVal);
        }

        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.SByte" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.SByte" /> as <see cref="System.Object" /></param>
        /// <returns>Nullable<see cref="System.SByte" /> number as <see ref="System.SByte" /> structure/></returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static SByte? ToNSByte(this object boxedVal)
        {
            if (boxedVal == null)
                return null;

            return ToSByte(boxedVal);
        }

        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.Byte" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.Byte" /> as <see cref="System.Object" /></param>
        /// <returns>Nullable<see cref="System.Byte" /> number as <see ref="System.Byte" /> structure/></returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static Byte? ToNByte(this object boxedVal)
        {
            if (boxedVal == null)
                return null;

            return ToByte(boxedVal);
        }
        /// <summary>
        /// Converts any of integral <paramref name="boxedVal" /> to a <see cref="System.Boolean" /> value.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.Boolean" /> as <see cref="System.Object" /></param>
        /// <returns><see cref="System.Boolean" /> value as <see ref="System.Boolean" /> structure</returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static bool ToBool(this object boxedVal)
        {
            if (boxedVal == null)
                throw new ArgumentNullException("'boxedVal' is null");

            // Only Boolean is taken as is. Other values go through Convert.ToInt32, so negatives
            // and zero give false, 'A' gives true, "1" gives true, and "true" throws
            // FormatException.
            if (boxedVal is Boolean)
            {
                return (Boolean)boxedVal;
            }
            else
                return Convert.ToInt32(boxedVal) > 0;


        }

    }
}
