// Part of the stand-in for Word's interop assembly (Microsoft.Office.Interop.Word): the enum values the add-in names.
namespace Microsoft.Office.Interop.Word
{
    public enum WdOutlineLevel { wdOutlineLevel1 = 1, wdOutlineLevel2, wdOutlineLevel3, wdOutlineLevel4, wdOutlineLevel5, wdOutlineLevel6, wdOutlineLevel7, wdOutlineLevel8, wdOutlineLevel9, wdOutlineLevelBodyText }
    public enum WdStatistic { wdStatisticWords = 0 }
    public enum WdColorIndex { wdTurquoise = 3, wdBrightGreen = 4, wdRed = 6, wdYellow = 7 }
    /// <summary>
    /// Word's WdFindWrap also has wdFindAsk; this stub defines only these two.
    /// </summary>
    public enum WdFindWrap { wdFindStop = 0, wdFindContinue = 1 }
    public enum WdReplace { wdReplaceNone = 0, wdReplaceOne = 1, wdReplaceAll = 2 }
    public enum WdDefaultTableBehavior { wdWord9TableBehavior = 1 }
    public enum WdAutoFitBehavior { wdAutoFitContent = 1 }
    public enum WdParagraphAlignment { wdAlignParagraphCenter = 1 }
}
