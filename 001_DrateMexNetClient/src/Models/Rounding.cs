/*
 * Price rounding step, per the labels: none (0), to 10 kopecks, to 50 kopecks, or to one rouble.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    public enum Rounding
    {
        [Description("не округлять")] None = 0,
        [Description("до 10 коп.")] To0_10 = 1,
        [Description("до 50 коп.")] To0_50 = 2,
        [Description("до 1 руб.")] To1_00 = 3
    }
}
