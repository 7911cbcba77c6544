/*
 * Names the kinds of bus, and Sign is the only member.
 */
using Azure.Messaging.ServiceBus;
using Xamarin.Forms;

namespace Sign.Services
{
    public enum BusType
    {
        Sign,
    }
}
