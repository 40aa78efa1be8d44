/*
 * Carries a client id, an app version and an event name; the parameterless constructor sets each
 * to an empty string instead of null.
 */
using System;

namespace Shared
{
  public class Metric
  {
    public Metric()
    {
      Version = "";
      ClientId = "";
      EventName = "";
    }

    public Metric(string clientId, string appVersion, string name)
    {
      ClientId = clientId;
      Version = appVersion;
      EventName = name;
    }
    public string ClientId { get; set; }
    public string Version { get; set; }
    public string EventName { get; set; }
  }
}
