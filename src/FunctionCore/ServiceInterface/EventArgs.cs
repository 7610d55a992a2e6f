/*
 * Serializable classes that carry the engine's free-space wiping and list or trash progress to WCF
 * clients through FreespaceWipingCallback and ProcessTrashCallback. Their fields mirror
 * FREESPACEWIPING_CALLBACK and LISTEARSE_CALLBACK by name, without the type prefixes. Because they
 * are plain classes and are never marshalled as structs, their field order has no effect on
 * layout.
 */
using System;

namespace FunctionCore.ServiceInterface
{
    [Serializable]
    public class FreespaceWipingEventArgs
    {
        public uint win32Error;
        public int progress;
        public int passCurrent;
        public int passTotal;
        public int diskId;
        public int regionId;
        public int eProcessStep;
        public bool isStepChange;
        public int timeRemain;
        public bool checkForCancelOnly;
        public bool isErrorOccurred;
        public uint seError;
        public long FSRecordTotal;
        public long clusterTipFileCurr;
        public long clusterTipFileTotal;
        public string clusterTipFileName;
        public long freeClusterTotalBytesE;
        public long freeFSRecordCurr;
        public long freeFSRecordTotal;
        public long freeFSTotalBytesE;
        public long freeSpaceClusterCurr;
        public long freeSpaceClusterTotal;
        public long totalBytesA;
        public long totalBytesE;
    }

    [Serializable]
    public class ListEventArgs
    {
        public string itemName;
        public int itemCurrent;
        public int itemTotal;
        public int passCurrent;
        public int passTotal;
        public int progress;
        public bool isItemFound;
        public bool isItemDone;
        public bool isErrorOccured;
        public uint win32Error;
        public bool isItemErase;
        public long itemDoneSize;
        public long totalBytesA;
        public int processStep;
        public bool checkForCancelOnly;
        public bool isStepChange;
        public int timeRemain;
    }
}
