/*
 * Hidden record holding only the instruction text a dialog shows.
 */
using PX.Data;
using System;

namespace VALNEVIK.MB.LegacyBankFeeds.DAC
{
    [Serializable]
    [PXHidden]
    public class FixDialog : IBqlTable
    {
        public string Instructions { get; set; }
    }
}
