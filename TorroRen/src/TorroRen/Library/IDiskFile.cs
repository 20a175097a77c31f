/*
 * Re-declares the inherited URN and checksum with setters added.
 */
namespace TorroRen.Library {
  public interface IDiskFile: IChecksumVerifiable {
    
    new string URN { get; set; }
    new string Checksum { get; set; }
  }
}
