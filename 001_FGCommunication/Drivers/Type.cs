namespace MELTETIX.Drivers
{
  public enum Type
  {
    Unknown,
    Usb,
  }
}
