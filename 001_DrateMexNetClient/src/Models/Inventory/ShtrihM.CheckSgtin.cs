/*
 * Verifies one marking code for a check line on the fiscal device, attaching quantity and
 * multiplicity tags for lines whose multiplicity is not 1, then accepts or declines the code by
 * the server error code and stores the outcome on the sgtin.
 */
using Caliburn.Micro;
using DynamicData;
using System.Reactive.Linq;

namespace DrateMex.Net.Client.Models.Inventory
{
    public partial class ShtrihM : IKKM
    {
        void CheckSgtinFFD1_20(dynamic dev, CheckLine line, CheckLineSgtin sgtin)
        {
            var valueVLN = string.Empty;
            //для товаров без кратности высылаем 0 штук
            if (line.Multiplicity != 1)
            {
                // Builds the hex TLV string from tag 2108 set to 0 and tag 1023 set to 1.0, then
                // the 1291 structure.
                valueVLN = SetParamTLV(dev, 2108, 0);
                //количество в чеке оплаты одной упаковки
                valueVLN += SetParamFVLN(dev, 1023, 1.0);
                dev.TagNumber = 1291;
                dev.TagType = 8;
                // Opens structure 1291 so that 1293 (quantity) and 1294 (multiplicity) nest inside
                // it; with quantity 2 and multiplicity 10 they carry 2 and 10.
                dev.FNBeginSTLVTag();
                dev.TagNumber = 1293;
                dev.TagType = 3;
                dev.TagValueVLN = line.Quantity.ToString();
                dev.FnAddTag();
                dev.TagNumber = 1294;
                dev.TagType = 3;
                dev.TagValueVLN = line.Multiplicity.ToString();
                dev.FnAddTag();
                // Reselects 1291 so GetTagAsTLV returns the whole structure.
                dev.TagNumber = 1291;
                dev.TagType = 8;
                dev.GetTagAsTLV();
                valueVLN += dev.TLVDataHEX;
            }
            // When multiplicity is 1 this assigns an empty string, so no extra tags are sent.
            dev.TLVDataHEX = valueVLN;
            dev.ItemStatus = 1; // подтвердили правильность введенных данных
            dev.CheckItemMode = 0; // Режим проверки КМ = синхронный
            dev.BarCode = !string.IsNullOrEmpty(sgtin.RawSgtin) ? NormalizeSgtin(sgtin.RawSgtin) : sgtin.Sgtin;
            dev.FnCheckItemBarcode();
            if (dev.ResultCode == -1)
            {
                dev.ClearResult();
                dev.Connect();
            }

            if (dev.KMServerErrorCode == 0)
            {
                dev.FNAcceptMarkingCode();
                sgtin.KKTMarkingResult = (uint)dev.KMServerCheckingStatus;
            }
            else
            {
                dev.FNDeclineMarkingCode();
                // 999999 marks a declined code in place of a server status.
                sgtin.KKTMarkingResult = 999999;
            }
            if (dev.ResultCode == -1)
            {
                dev.ClearResult();
                dev.Connect();
            }
        }
    }
}
