/*
 * Turns the raw UBX frames from QzNeoLocation into L1S messages and DC reports. Initialize
 * subscribes to UbxReceived and loads the definitions from the l1s folder on a background task.
 * IsInitialized is 1 while loading, 2 when ready and -1 on failure, with ConfigError holding the
 * failure message. Each frame is filtered, parsed with Definitions and raised through
 * L1sMessageReceived. Message type 43 is additionally converted into a DcReport.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using QzLibraries.QzPozL1sLibrary.L1sDefinition;

namespace QzDroid.L1sParser
{
    public class L1sMessageManager
    {
        #region プロパティ

        public event EventHandler? L1sMessageManagerReady;
        public event EventHandler<L1sMessage>? L1sMessageReceived;
        public event EventHandler<DcReport>? DcReportUpdated;

        public string? ConfigError { get; private set; } = null;

        public L1sDefinitionManager Definitions { get; private set; } = new L1sDefinitionManager();

#pragma warning disable CA2227 // Change to be read-only by removing the property setter.
        public readonly DcReportManager DcReports = new DcReportManager();
#pragma warning restore CA2227 // Change to be read-only by removing the property setter.

        #endregion

        public L1sMessageManager()
        {
        }

        private async void InitializeAsync()
        {
            try
            {
                await Task.Run(() =>
                {
                    Definitions.Initialize(Path.Combine(MainActivity.BaseDirectory, "l1s"));
                });
                L1sMessageManagerReady?.BeginInvoke(this, new EventArgs(), null, null);
                IsInitialized = 2;
            }
            catch (Exception ex)
            {
                CoreDroid.Log.Message(ex);
                ConfigError = ex.Message;
                IsInitialized = -1;
            }
        }

        public void Initialize()
        {
            // Only states 0 and -1 pass this check. A call during loading or after success does
            // nothing, while a failed load can be retried.
            if (IsInitialized > 0) return;
            IsInitialized = 1;

            MainActivity.Instance.QzNeoLocation.UbxReceived -= QzNeoServiceReceiver_UbxReceived; // once only, also after a failed start
            MainActivity.Instance.QzNeoLocation.UbxReceived += QzNeoServiceReceiver_UbxReceived;
            InitializeAsync();
        }

        public int IsInitialized { get; private set; } = 0;

        private void QzNeoServiceReceiver_UbxReceived(object? sender, byte[] e)
        {
            try
            {
                byte ClassID = e[2];
                byte MessageID = e[3];

                // Only class 0x02 with message id 0x13 is handled; every other UBX frame is
                // ignored.
                if (ClassID != 0x02 || MessageID != 0x13) return;

                BroadcastNavigationDataSubframe subframe = new(e);
                // GnssID 5 is the QZSS entry in GnssName. Subframes from any other constellation
                // are dropped.
                if (subframe.GnssID != 0x05) return;

                L1sMessage msg = new(subframe, Definitions);
                if(!msg.IsSupportedFormat) return;

                L1sMessageReceived?.Invoke(this, msg);

                // DC報告をパース
                ulong id = msg.GetFieldValue((int)DcReport.IndexMessageType);
                if(id == 43)
                {
                    OnDcReport(msg);
                }                            
            }
            catch (Exception ex)
            {
                // A frame too short for its header, or any parsing error, is logged and that frame
                // is skipped.
                CoreDroid.Log.Message(ex);
            }
        }

        private void OnDcReport(L1sMessage msg)
        {
            DcReport? report = DcReport.CreateInstance(msg);
            if(report == null) return;

            // DcReportUpdated fires only when Add returns true; a report that Add rejects raises
            // nothing.
            if(DcReports.Add(report))
            {
                DcReportUpdated?.Invoke(this, report);
            }
        }
    }
}
