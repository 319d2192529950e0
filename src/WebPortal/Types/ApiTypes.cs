/*
 * Holds the shapes that pass between the portal service and its callers. ApiResponse carries data
 * or an ApiError, and InsertOrUpdateResp carries field errors, where an empty list means success.
 * SyncfusionGridReqModel asks for a page of rows, and PagedResponse returns it with the total
 * count. The exception types carry problem details or report that an object already exists.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WebPortal.Types
{
    public class ApiError
    {
        public ApiError(string message) { Message = message; }
        public string Message { get; }
    }

    /// <summary>Data on success; Error, with no Data, when the data could not be fetched.</summary>
    public class ApiResponse<T>
    {
        /// <summary>
        /// Data is fixed when the response is built, while Error can be set afterwards, as
        /// UnableToFetchData does on a response holding default data.
        /// </summary>
        public ApiResponse(T data) { Data = data; }
        public T Data { get; }
        public ApiError Error { get; set; }
    }

    public class SaveUpdateError
    {
        public int ErrorCode { get; set; }
        public string FieldName { get; set; }
        public string ErrorText { get; set; }
    }

    /// <summary>No Values means the insert or update succeeded.</summary>
    public class InsertOrUpdateResp
    {
        /// <summary>
        /// The list is created with the object and cannot be replaced, so callers add errors to it
        /// and never need a null check.
        /// </summary>
        public List<SaveUpdateError> Values { get; } = new List<SaveUpdateError>();
    }

    public class MasterPatientObject
    {
        public Patient Patient { get; set; }
    }

    public class CreateMasterPatientResp
    {
        /// <summary>
        /// The wrapper always exists, but its Patient stays null until something sets it.
        /// </summary>
        public MasterPatientObject MasterPatientObject { get; } = new MasterPatientObject();
    }

    public class PagedResponse<T>
    {
        public T[] Result { get; set; }
        public int Count { get; set; }
        public int Skip { get; set; }
    }

    public class SearchItem
    {
        public string[] Fields { get; set; }
        public string Key { get; set; }
        public bool isEqual { get; set; }
        public bool isStartsWith { get; set; }
        public bool isEndsWith { get; set; }
    }

    public class SortedItem
    {
        public string Name { get; set; }
        public string Direction { get; set; }
    }

    /// <summary>A grid page request: Take of -1 (or 0) means every row.</summary>
    public class SyncfusionGridReqModel
    {
        public int Skip { get; set; }
        public int Take { get; set; }
        /// <summary>
        /// PagedGetUsers only checks whether the ShowDisabled key is present; the value is never
        /// read.
        /// </summary>
        public Dictionary<string, object> Params { get; set; }
        public SearchItem[] Search { get; set; }
        public SortedItem[] Sorted { get; set; }
    }

    public class VisitListReqModel : SyncfusionGridReqModel
    {
    }

    public class ApiProblemDetails
    {
        public string Type { get; set; }
        public string Title { get; set; }
        public int? Status { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// Newtonsoft writes these entries as top-level JSON properties beside Type, Title, Status
        /// and Detail, and reads unknown properties back into them.
        /// </summary>
        [JsonExtensionData] public IDictionary<string, object> Extensions { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Write-only indexer: assigning to a key adds that extension or overwrites it.
        /// </summary>
        public object this[string key] { set { Extensions[key] = value; } }
    }

    public class ApiProblemDetailsException : Exception
    {
        /// <summary>
        /// The exception message is the problem's Detail, and the full details stay reachable
        /// through ProblemDetails.
        /// </summary>
        public ApiProblemDetailsException(ApiProblemDetails problemDetails) : base(problemDetails.Detail) { ProblemDetails = problemDetails; }
        public ApiProblemDetails ProblemDetails { get; }
    }

    public class WP2ObjectExistsException : Exception
    {
        public WP2ObjectExistsException(string message) : base(message) { }
    }

    public class WP2StoredProcedureException : Exception
    {
    }

    public class WP2NotImplementedException : Exception
    {
    }

    public class OrderContext
    {
    }
}
