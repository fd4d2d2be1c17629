/*
 * Holds one publish-check error for a page, pairing a PublishErrorType with its owning
 * PageErrorData and per-item details. Display texts come from the error type through resource
 * lookups. StaticErrorTypeName gives headings for some types. ErrorTypeDetail gives detail text
 * for each type except OverSpec, whose detail is free text kept in a private field. DeleteAction
 * and IngoreAction are callbacks that receive this instance. String members start empty and
 * ErrorDataLists starts as an empty list.
 */
using System;
using System.Collections.Generic;
using Brireria.Base.Utils.Helper;

namespace Brireria.Core.Program.ProgramCheck.Models;

public class ErrorContent
{
    public ErrorContent(PublishErrorType publishErrorType, PageErrorData pageErrorData)
    {
        PublishErrorType = publishErrorType;
        PageErrorData = pageErrorData;
        // OverspecDetail is set before ErrorTypeDetail. For OverSpec the later ErrorTypeDetail
        // assignment writes it again; for other types that assignment has no effect.
        OverspecDetail = "";
        PlaylistThumbnail = "";
        ErrorTypeDetail = "";
        ErrorSuggestion = "";
        ErrorDataLists = new List<SingleErrorData>();
    }

    /// <summary>
    /// Stays null until the owner assigns it, so callers must check before invoking.
    /// </summary>
    public Action<ErrorContent> DeleteAction { get; set; }

    public Action<ErrorContent> IngoreAction { get; set; }

    public PageErrorData PageErrorData { get; set; }

    public PublishErrorType PublishErrorType { get; set; }
    public string PlaylistThumbnail { get; set; }

    /// <summary>
    /// Recomputed on every read from the current PublishErrorType, so changing the type changes the
    /// heading.
    /// </summary>
    public string StaticErrorTypeName
    {
        get { return GetStaticErrorTypeName(); }
    }

    private string GetStaticErrorTypeName()
    {
        switch (PublishErrorType)
        {
            case PublishErrorType.OverSpec:
                return ResourceDictionaryManager.GetResource("PublishCheck_Overspec_StaticErrorTypeName");
            case PublishErrorType.UnSupportHDMI:
                return ResourceDictionaryManager.GetResource("PublishCheck_UnSupportHDMI_StaticErrorTypeName");
            case PublishErrorType.UnSupportNoEnvironmentMedia:
                return ResourceDictionaryManager.GetResource("PublishCheck_UnSupportHDMI_StaticErrorTypeName");
            case PublishErrorType.MediaNotExist:
                return ResourceDictionaryManager.GetResource("PublishCheck_MediaNotExist_StaticErrorTypeName");
            case PublishErrorType.PageExistEmpty:
                return ResourceDictionaryManager.GetResource("PublishCheck_PageEmpty_StaticErrorTypeName");
            case PublishErrorType.WidgetExistEmpty:
                return ResourceDictionaryManager.GetResource("PublishCheck_WidgetEmpty_StaticErrorTypeName");
            case PublishErrorType.ScheduleProgramNotExist:
                return ResourceDictionaryManager.GetResource("PublishCheck_ScheduleProgramNotExist_StaticErrorTypeName");
            case PublishErrorType.OfficeAnalysisInProgress:
                return ResourceDictionaryManager.GetResource("PublishCheck_OfficeAnalysisInProgress_StaticErrorTypeName","Document parsing:");
            case PublishErrorType.OfficeAnalysisFailed:
                return ResourceDictionaryManager.GetResource("PublishCheck_OfficeAnalysisFailed_StaticErrorTypeName");
            // Types without a heading, such as HtmlAddressIsEmpty or RssAddressIsEmpty, show an
            // empty string.
            default:
                return "";
        }
    }

    public string ErrorTypeDetail
    {
        get
        {
            // Only OverSpec returns stored text; every other type is looked up again on each read.
            if (PublishErrorType == PublishErrorType.OverSpec)
                return OverspecDetail;
            else
                return GetErrorTypeDetail();
        }
        set
        {
            // Writes are dropped for every type except OverSpec. For example, setting a detail on
            // a MediaNotExist error leaves its lookup text unchanged.
            if (PublishErrorType == PublishErrorType.OverSpec)
            {
                OverspecDetail = value;
            }
        }
    }

    private string GetErrorTypeDetail()
    {
        switch (PublishErrorType)
        {
            case PublishErrorType.UnSupportHDMI:
                return ResourceDictionaryManager.GetResource("PublishCheck_UnSupportHDMI_ErrorTypeDetail");
            case PublishErrorType.UnSupportNoEnvironmentMedia:
                return ResourceDictionaryManager.GetResource("PublishCheck_UnSupportNoEnvironmentMedia_ErrorTypeDetail");
            case PublishErrorType.MediaNotExist:
                return ResourceDictionaryManager.GetResource("PublishCheck_MediaNotExist_ErrorTypeDetail");
            case PublishErrorType.PageExistEmpty:
                return ResourceDictionaryManager.GetResource("PublishCheck_PageEmpty_ErrorTypeDetail");
            case PublishErrorType.WidgetExistEmpty:
                return ResourceDictionaryManager.GetResource("PublishCheck_WidgetEmpty_ErrorTypeDetail");
            case PublishErrorType.HtmlAddressIsEmpty:
                return ResourceDictionaryManager.GetResource("PublishCheck_HtmlAddressIsEmpty");
            case PublishErrorType.RssAddressIsEmpty:
                return ResourceDictionaryManager.GetResource("PublishCheck_RssAddressIsEmpty");
            case PublishErrorType.StreamMediaAddressIsEmpty:
                return ResourceDictionaryManager.GetResource("PublishCheck_StreamMediaAddressIsEmpty");
            case PublishErrorType.OfficeAnalysisInProgress:
                return ResourceDictionaryManager.GetResource("PublishCheck_OfficeAnalysisInProgress_ErrorTypeDetail","Parsing in progress");
            // Through the getter only OfficeAnalysisFailed and ScheduleProgramNotExist reach this
            // shared key, because OverSpec is answered from the stored text first.
            case PublishErrorType.OfficeAnalysisFailed:
            case PublishErrorType.OverSpec:
            case PublishErrorType.ScheduleProgramNotExist:
                return ResourceDictionaryManager.GetResource("PublishCheck_OfficeAnalysisFailed_ErrorTypeDetail");
            default:
                return "";
        }
    }

    /// <summary>
    /// Private storage for ErrorTypeDetail, read and written only while the type is OverSpec.
    /// </summary>
    private string OverspecDetail { get; set; }

    public string ErrorSuggestion { get; set; }

    /// <summary>
    /// One entry per offending widget or file under this error; the list starts empty.
    /// </summary>
    public List<SingleErrorData> ErrorDataLists { get; set; }

}
