/*
 * Pairs a service's display name and Windows service name, set at construction, with a running
 * State that callers update.
 */
namespace App.FeedbackServerApp
{
  public class ServiceInfo
  {
    public ServiceInfo(string name, string windowsServiceName) : base()
    {
      this.Name = name;
      this.WindowsServiceName = windowsServiceName;
    }

    public string Name { get; set; }
    public string WindowsServiceName { get; set; }
    public ServiceRunningState State { get; set; }
  }
}
