namespace Elnero.Playback.Client.Shared.Communication.Ftp
{
    public interface IFtpHelperFactory
    {
        IFtpHelper GetFtpHelper();
    }
}
