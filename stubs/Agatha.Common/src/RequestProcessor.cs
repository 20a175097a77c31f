// Stand-in for the Agatha request/response library (Agatha.Common), which no package registry serves.
// Only the members this project calls: the processor contract and the dispatcher that batches requests to it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agatha.Common
{
    public interface IRequestProcessor : IDisposable
    {
        Response[] Process(params Request[] requests);
        void ProcessOneWayRequests(params OneWayRequest[] requests);
    }

    public interface IRequestDispatcher : IDisposable
    {
        IEnumerable<Response> Responses { get; }
        void Add(Request request);
        void Add(params Request[] requests);
        void Add(string key, Request request);
        TResponse Get<TResponse>() where TResponse : Response;
        void Send(params OneWayRequest[] oneWayRequests);
    }

    /// <summary>
    /// Collects requests and sends them to the processor in one Process call when a response is first
    /// asked for; the n-th response answers the n-th request.
    /// </summary>
    public class RequestDispatcher : IRequestDispatcher
    {
        private readonly IRequestProcessor requestProcessor;
        private readonly List<Request> requests = new List<Request>();
        private readonly Dictionary<string, int> keyToPosition = new Dictionary<string, int>();
        private Response[] responses;

        public RequestDispatcher(IRequestProcessor requestProcessor)
        {
            this.requestProcessor = requestProcessor;
        }

        public IEnumerable<Response> Responses
        {
            get
            {
                SendRequestsIfNecessary();
                return responses;
            }
        }

        public void Add(Request request)
        {
            requests.Add(request);
        }

        public void Add(params Request[] requestsToAdd)
        {
            requests.AddRange(requestsToAdd);
        }

        public void Add(string key, Request request)
        {
            keyToPosition.Add(key, requests.Count);
            requests.Add(request);
        }

        /// <summary>The one response of type TResponse, or null when there is none.</summary>
        public TResponse Get<TResponse>() where TResponse : Response
        {
            var matches = Responses.OfType<TResponse>().ToList();
            if (matches.Count > 1)
            {
                throw new InvalidOperationException(string.Format("There are {0} responses of type {1}; only one response of a type can be taken by its type.", matches.Count, typeof(TResponse).FullName));
            }
            return matches.FirstOrDefault();
        }

        public void Send(params OneWayRequest[] oneWayRequests)
        {
            BeforeSendingRequests(oneWayRequests);
            requestProcessor.ProcessOneWayRequests(oneWayRequests);
        }

        protected virtual void BeforeSendingRequests(IEnumerable<Request> requestsToProcess)
        {
        }

        private void SendRequestsIfNecessary()
        {
            if (responses != null)
            {
                return;
            }

            var requestsToProcess = requests.ToArray();
            if (requestsToProcess.Length == 0)
            {
                responses = new Response[0];
                return;
            }

            BeforeSendingRequests(requestsToProcess);
            var received = requestProcessor.Process(requestsToProcess);
            if (received == null || received.Length != requestsToProcess.Length)
            {
                throw new InvalidOperationException(string.Format("Sent {0} requests but received {1} responses.", requestsToProcess.Length, received == null ? 0 : received.Length));
            }
            responses = received;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            requests.Clear();
            keyToPosition.Clear();
            responses = null;
        }
    }
}
