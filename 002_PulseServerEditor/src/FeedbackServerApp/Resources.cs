/*
 * Declares an empty Resources class with no members or behavior.
 */
namespace App.FeedbackServerApp
{
  public class Resources
  {
  }
}
