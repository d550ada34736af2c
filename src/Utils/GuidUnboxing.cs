using System;
using System.Collections;

namespace FTM.Data.DF.Utils
{
    /// <summary>
    /// Provides methods to cast an boxed <see cref="System.Byte" /> array, <see cref="System.String" /> or <see cref="System.Guid" />to the <see cref="System.Guid" />.
    /// </summary>
    public sealed class GuidUnboxing
    {
        /// <summary>
        /// Static-only helper; no instances.
        /// </summary>
        private GuidUnboxing()
        {
        }

        /// <summary>
        /// Converts any of <see cref="System.Byte" /> containig Collection or <see cref="System.String" /> or <see cref="System.Guid" />  <paramref name="boxedVal" /> to a <see cref="System.Guid" /> number.
        /// </summary>
        /// <param name="boxedVal">The boxed value of a <see cref="System.Byte" /> array or <see cref="System.String" /> as <see cref="System.Object" /></param>
        /// <returns><see cref="System.Guid" /> number as <see ref="System.Guid" /> structure</returns>
        /// <exception cref="System.InvalidCastException">Casting of boxed value failed.</exception>
        public static Guid Convert(object boxedVal)
        {
            // Null throws ArgumentNullException, not InvalidCastException.
            if (boxedVal == null)
                throw new ArgumentNullException("objVal");
            Guid? res = null;
            var underlyingType = boxedVal.GetType();
            // Any value type other than Guid is rejected, including integers.
            if (underlyingType.IsValueType)
            {
                if (underlyingType != typeof(Guid))
                    throw new InvalidCastException("'boxedVal' is value type but not Guid");

                res = (Guid)boxedVal;
            }
            else if (underlyingType == typeof(String))
            {
                Guid newGuid;
                // An unparsable string leaves res null and ends in the InvalidCastException below.
                if (Guid.TryParse(boxedVal as String, out newGuid))
                    res = newGuid;
            }
            else if (boxedVal is IEnumerable)
            {
                //It might be the Byte array
                byte[] byteArray = null;
                if (underlyingType == typeof(byte[]))
                {
                    byteArray = boxedVal as byte[];
                    // The Guid byte-array constructor requires exactly 16 bytes and throws
                    // ArgumentException otherwise.
                    res = new Guid(byteArray);
                }
                else //General IEnumerable
                {
                    // Other sequences must give exactly 16 items, each convertible by
                    // IntegralUnboxing.ToByte. A 17th item, fewer items or a failed conversion
                    // leaves loadedPos away from 16.
                    byteArray = new byte[16];
                    int loadedPos = 0;
                    foreach (var item in boxedVal as IEnumerable)
                    {
                        if (loadedPos == 16) //too long
                        {
                            loadedPos++; //to make next check fails
                            break;
                        }

                        try
                        {
                            byteArray[loadedPos] = IntegralUnboxing.ToByte(item);
                            loadedPos++;
                        }
                        catch //if any cast failed
                        {
                            break;
                        }
                    }

                    if (loadedPos == 16)//there are no more boxed value and loaded complete
                    {
                        res = new Guid(byteArray);
                    }
                }


            }

            // Every input not converted above ends here.
            if (res == null)
                throw new InvalidCastException("'boxedVal' couldn't be casted to Int64");

            return res.Value;


        }
    }
}
