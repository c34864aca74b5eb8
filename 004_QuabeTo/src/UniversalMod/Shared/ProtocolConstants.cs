/*
 * Command names shared by the protocol: reading a value by selector, and subscribing to,
 * unsubscribing from and reporting method-intercept events.
 */
namespace UniversalMod.Shared;

internal static class ProtocolConstants
{
    internal const string FetchValueBySelector = "fetch-value-by-selector";
    internal const string SubscribeMethodIntercept = "subscribe-method-intercept";
    internal const string UnsubscribeMethodIntercept = "unsubscribe-method-intercept";
    internal const string MethodInterceptEvent = "method-intercept-event";
}
