/*
 * Encodes one tag and its value as a TLV hex string by driving a late-bound device object. Each
 * overload clears TLVDataHEX, sets the tag number, a type code and the matching typed value
 * property, calls GetTagAsTLV, then reads TLVDataHEX back. All four overloads share the device's
 * properties, so calls on one device must not overlap.
 */
namespace DrateMex.Net.Client.Models.Inventory
{
    public partial class ShtrihM : IKKM
    {
        private static string SetParamTLV(dynamic dev, int tag, string value)
        {
            // Clearing the output first stops an earlier tag's hex from being returned again.
            dev.TLVDataHEX = null;
            dev.TagNumber = tag;
            // Type code 7 is paired with TagValueStr; the other overloads pair 0, 4 and 3 with
            // their own value properties.
            dev.TagType = 7;
            dev.TagValueStr = value;
            dev.GetTagAsTLV();
            return (string) dev.TLVDataHEX;
        }

        private static string SetParamTLV(dynamic dev, int tag, int value)
        {
            dev.TLVDataHEX = null;
            dev.TagNumber = tag;
            dev.TagType = 0;
            dev.TagValueInt = value;
            dev.GetTagAsTLV();
            return (string) dev.TLVDataHEX;
        }

        private static string SetParamFVLN(dynamic dev, int tag, double value)
        {
            dev.TLVDataHEX = null;
            dev.TagNumber = tag;
            dev.TagType = 4;
            // The double is passed through unchanged; conversion to bytes is left to the device.
            dev.TagValueFVLN = value;
            dev.GetTagAsTLV();
            return (string) dev.TLVDataHEX;
        }

        private static string SetParamTLV(dynamic dev, int tag, byte[] value)
        {
            dev.TLVDataHEX = null;
            dev.TagNumber = tag;
            dev.TagType = 3;
            dev.TagValueLNV = value;
            dev.GetTagAsTLV();
            return (string) dev.TLVDataHEX;
        }
    }
}
