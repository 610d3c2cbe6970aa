/*
 * Returns the device to a known state: it refreshes the short status, then, for the two mode
 * values it tests, resumes or cancels printing and waits for it to end, passing result codes to
 * CheckErrorCode.
 */
using System.ComponentModel.DataAnnotations;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Config.NHibernate;
using Caliburn.Micro;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;
using DrateMex.Net.Client.Models.Results;
using NDesk.Options;
using NHibernate.Linq.Functions;
using NHibernate.SqlCommand;
using NHibernate.Mapping;
using NHibernate.Util;
using NHibernate.Type;
using System.Xml.XPath;
using System.Linq.Expressions;
using System.Runtime;

namespace DrateMex.Net.Client.Models.Inventory
{
    public partial class ShtrihM : IKKM
    {
        /// <summary>
        /// The device is dynamic, so each member call binds at runtime.
        /// </summary>
        private void CheckResetStatus(dynamic dev)
        {
            // Must run first so the mode properties read below are current.
            dev.GetShortECRStatus();
            if (dev.ECRAdvancedMode == 3) {
                CheckErrorCode(dev, dev.ContinuePrint());
                dev.CancelCheck();
                CheckErrorCode(dev, dev.WaitForPrinting());
            }
            // Independent of the first check, so both branches can run in one call.
            if (dev.ECRMode == 8) {
                CheckErrorCode(dev, dev.CancelCheck());
                CheckErrorCode(dev, dev.WaitForPrinting());
            }
        }
    }
}
