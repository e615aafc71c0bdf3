/*
 * Plain data holder pairing a file's name and path with its launch parameters.
 */
namespace Miletia.Updater
{
  public class UploadFileInfo
  {
    public string Name { get; set; }
    public string Path { get; set; }
    public string Parameters { get; set; }
  }
}
