using System;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>A purchase channel: its market ("microsoft" means the Store) and whether it can be used.</summary>
    public class PurchaseRoute
    {
        public PurchaseRoute(string market, bool executable)
        {
            Market = market;
            Executable = executable;
        }

        public string Market { get; }

        public bool Executable { get; }
    }

    /// <summary>A text marquee ad from the app's ad config.</summary>
    public class TextMarqueeAd
    {
        internal TextMarqueeAd(string text, string url)
        {
            Text = text;
            Url = url;
        }

        public string Text { get; }

        public string Url { get; }
    }

    /// <summary>One purchase flow: its id, attempt count and attribution, sent with each tracked event.</summary>
    public class PurchaseTracker
    {
        private readonly ElsaZaClient _client;
        private readonly string _source;
        private string _routeMarket;
        private string _surface;
        private string _productKey;
        private int _attempt;

        internal PurchaseTracker(ElsaZaClient client, string source, string flowId)
        {
            _client = client;
            _source = source;
            FlowId = string.IsNullOrWhiteSpace(flowId) ? Guid.NewGuid().ToString("N") : flowId;
        }

        public string FlowId { get; }

        /// <summary>0 until the first <see cref="StartAttempt"/>, then 1, 2, ...</summary>
        public int Attempt => _attempt;

        public PurchaseTracker WithRoute(PurchaseRoute route)
        {
            if (route != null) { _routeMarket = route.Market; }
            return this;
        }

        public PurchaseTracker WithRouteMarket(string market)
        {
            _routeMarket = market;
            return this;
        }

        public PurchaseTracker WithSurface(string surface)
        {
            _surface = surface;
            return this;
        }

        public PurchaseTracker WithProductKey(string productKey)
        {
            _productKey = productKey;
            return this;
        }

        public void StartAttempt()
        {
            Interlocked.Increment(ref _attempt);
        }

        /// <summary>Posts the event in the background with the flow's fields; never throws.</summary>
        public void Track(string eventName, JObject properties)
        {
            try
            {
                _client.PostEvent(Json.Obj("name", eventName, "properties", properties ?? new JObject(), "flowId", FlowId, "attempt", Attempt,
                    "source", _source, "routeMarket", _routeMarket, "surface", _surface, "productKey", _productKey));
            }
            catch (Exception)
            {
            }
        }
    }
}
