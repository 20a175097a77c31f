namespace TorroRen.Library {
  public enum MediaType {
    Image = 0,
    Video = 1,
    Html = 3,
  }
}
