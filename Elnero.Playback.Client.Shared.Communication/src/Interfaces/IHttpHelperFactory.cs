namespace Elnero.Playback.Client.Shared.Communication.Interfaces
{
    public interface IHttpHelperFactory
    {
        IHttpHelper GetHttpHelper();
    }
}
