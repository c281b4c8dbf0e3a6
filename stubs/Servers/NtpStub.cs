namespace Stubs
{
    public static class NtpStub
    {
        public static void Start(string[] args)
        {
        }
    }
}
