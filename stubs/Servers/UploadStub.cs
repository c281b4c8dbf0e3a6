using Microsoft.AspNetCore.Builder;

namespace Stubs
{
    public static class UploadStub
    {
        public static void Map(WebApplication app, string[] args)
        {
        }
    }
}
