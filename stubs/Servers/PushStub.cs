using Microsoft.AspNetCore.Builder;

namespace Stubs
{
    public static class PushStub
    {
        public static void Map(WebApplication app, string[] args)
        {
        }
    }
}
