using Microsoft.AspNetCore.Builder;

namespace Stubs
{
    public static class SupportStub
    {
        public static void Map(WebApplication app, string[] args)
        {
        }
    }
}
