/*
 * Response shapes of the web service. ModelResponse is the base, ErrorResponse carries a message,
 * ValidResponse wraps any data, and ListErrorResponse gathers several errors. The KnownType
 * attributes let the data contract serializer accept ErrorResponse and ValidResponse wherever
 * ModelResponse is declared.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Miletia.Manager.Common.Models.WebService
{
    [DataContract]
    [KnownType(typeof(ErrorResponse))]
    [KnownType(typeof(ValidResponse))]
    public class ModelResponse : IModelResponse
    {
    }

    /// <summary>
    /// Is both a ModelResponse and an IList of ErrorResponse. Every list member forwards to the
    /// private list, so order, duplicates and out-of-range errors behave as they do in List.
    /// </summary>
    public class ListErrorResponse : ModelResponse, IList<ErrorResponse>
    {
        private readonly List<ErrorResponse> errorResponses = new List<ErrorResponse>();

        public IEnumerator<ErrorResponse> GetEnumerator()
        {
            return errorResponses.GetEnumerator();
        }

        IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(ErrorResponse item)
        {
            errorResponses.Add(item);
        }

        public void Clear()
        {
            errorResponses.Clear();
        }

        public bool Contains(ErrorResponse item)
        {
            return errorResponses.Contains(item);
        }

        public void CopyTo(ErrorResponse[] array, int arrayIndex)
        {
            errorResponses.CopyTo(array, arrayIndex);
        }

        public bool Remove(ErrorResponse item)
        {
            return errorResponses.Remove(item);
        }

        public int Count => errorResponses.Count;

        /// <summary>
        /// False, because Add, Insert, Remove, Clear and the indexer setter all change the list.
        /// </summary>
        public bool IsReadOnly => false;

        public int IndexOf(ErrorResponse item)
        {
            return errorResponses.IndexOf(item);
        }

        public void Insert(int index, ErrorResponse item)
        {
            errorResponses.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            errorResponses.RemoveAt(index);
        }

        public ErrorResponse this[int index]
        {
            get { return errorResponses[index]; }
            set { errorResponses[index] = value; }
        }
    }

    [DataContract]
    public class ErrorResponse : ModelResponse
    {
        [DataMember]
        public string Message { get; set; }
    }

    [DataContract]
    public class ValidResponse : ModelResponse
    {
        /// <summary>
        /// ExportUtils unwraps this value in CSVExport and JSONExport, so only Data is exported,
        /// not the wrapper.
        /// </summary>
        [DataMember]
        public object Data { get; set; }
    }
}
