// A stand-in for the scanner driver's COM interop assembly (Interop.CoreScanner), written for this
// project because no registry serves it. It stands for the driver with no scanner attached.
using System;

namespace CoreScanner
{
    public delegate void _ICoreScannerEvents_PNPEventEventHandler(short eventType, ref string ppnpData);
    public delegate void _ICoreScannerEvents_ImageEventEventHandler(short eventType, int size, short imageFormat, ref object sfImageData, ref string pScannerData);
    public delegate void _ICoreScannerEvents_VideoEventEventHandler(short eventType, int size, ref object sfVideoData, ref string pScannerData);
    public delegate void _ICoreScannerEvents_BarcodeEventEventHandler(short eventType, ref string pscanData);
    public delegate void _ICoreScannerEvents_CommandResponseEventEventHandler(short status, ref string prspData);
    public delegate void _ICoreScannerEvents_ScanRMDEventEventHandler(short eventType, ref string prmdData);
    public delegate void _ICoreScannerEvents_IOEventEventHandler(short eventType, ref string pIOData);
    public delegate void _ICoreScannerEvents_ScannerNotificationEventEventHandler(short notificationType, ref string pScannerData);
    public delegate void _ICoreScannerEvents_BinaryDataEventEventHandler(short eventType, int size, short dataFormat, ref object sfBinaryData, ref string pScannerData);
    public delegate void _ICoreScannerEvents_ParameterBarcodeEventHandler(short eventType, int size, short imageFormat, ref object sfImageData, ref string pScannerData);

    public interface CCoreScanner
    {
        event _ICoreScannerEvents_PNPEventEventHandler PNPEvent;
        event _ICoreScannerEvents_ImageEventEventHandler ImageEvent;
        event _ICoreScannerEvents_VideoEventEventHandler VideoEvent;
        event _ICoreScannerEvents_BarcodeEventEventHandler BarcodeEvent;
        event _ICoreScannerEvents_CommandResponseEventEventHandler CommandResponseEvent;
        event _ICoreScannerEvents_ScanRMDEventEventHandler ScanRMDEvent;
        event _ICoreScannerEvents_IOEventEventHandler IOEvent;
        event _ICoreScannerEvents_ScannerNotificationEventEventHandler ScannerNotificationEvent;
        event _ICoreScannerEvents_BinaryDataEventEventHandler BinaryDataEvent;
        event _ICoreScannerEvents_ParameterBarcodeEventHandler ParameterBarcode;

        void Open(int appHandle, Array sfTypes, short lengthOfTypes, out int status);
        void Close(int appHandle, out int status);
        void GetScanners(out short numberOfScanners, Array sfScannerIDList, out string outXML, out int status);
        void ExecCommand(int opcode, ref string inXML, out string outXML, out int status);
        void ExecCommandAsync(int opcode, ref string inXML, out int status);
    }

    /// <summary>
    /// The driver with no scanner attached: Open and Close succeed, GetScanners finds none, every
    /// command fails with status 1 (Failure) and empty output, and no event is ever raised.
    /// </summary>
    public class CCoreScannerClass : CCoreScanner
    {
        const int StatusOk = 0, StatusFailure = 1;

        /// <summary>
        /// Adding a handler stores nothing, unlike the driver's interop class, which keeps the
        /// handler and calls it when a scanner reports an event.
        /// </summary>
        public event _ICoreScannerEvents_PNPEventEventHandler PNPEvent { add { } remove { } }
        public event _ICoreScannerEvents_ImageEventEventHandler ImageEvent { add { } remove { } }
        public event _ICoreScannerEvents_VideoEventEventHandler VideoEvent { add { } remove { } }
        public event _ICoreScannerEvents_BarcodeEventEventHandler BarcodeEvent { add { } remove { } }
        public event _ICoreScannerEvents_CommandResponseEventEventHandler CommandResponseEvent { add { } remove { } }
        public event _ICoreScannerEvents_ScanRMDEventEventHandler ScanRMDEvent { add { } remove { } }
        public event _ICoreScannerEvents_IOEventEventHandler IOEvent { add { } remove { } }
        public event _ICoreScannerEvents_ScannerNotificationEventEventHandler ScannerNotificationEvent { add { } remove { } }
        public event _ICoreScannerEvents_BinaryDataEventEventHandler BinaryDataEvent { add { } remove { } }
        public event _ICoreScannerEvents_ParameterBarcodeEventHandler ParameterBarcode { add { } remove { } }

        public void Open(int appHandle, Array sfTypes, short lengthOfTypes, out int status) => status = StatusOk;

        public void Close(int appHandle, out int status) => status = StatusOk;

        /// <summary>
        /// sfScannerIDList is left untouched and the XML lists no scanner, whereas the driver fills
        /// both with the attached scanners.
        /// </summary>
        public void GetScanners(out short numberOfScanners, Array sfScannerIDList, out string outXML, out int status)
        {
            numberOfScanners = 0;
            outXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><outArgs><arg-xml><scanners></scanners></arg-xml></outArgs>";
            status = StatusOk;
        }

        /// <summary>
        /// The opcode and inXML are ignored, whereas the driver runs the opcode on the scanner
        /// named in inXML and returns its result.
        /// </summary>
        public void ExecCommand(int opcode, ref string inXML, out string outXML, out int status)
        {
            outXML = "";
            status = StatusFailure;
        }

        public void ExecCommandAsync(int opcode, ref string inXML, out int status) => status = StatusFailure;
    }
}
