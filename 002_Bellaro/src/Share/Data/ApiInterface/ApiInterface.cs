namespace Bellaro.Share.Data.ApiInterface
{
    public abstract class ApiRequestBase
    {
    }

    public abstract class ApiResponseBase
    {
    }
}
