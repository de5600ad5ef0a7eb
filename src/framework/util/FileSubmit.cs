using System;

namespace dradaria.agent.framework.util
{
    public static class FileSubmit
    {
        public static void submit_error(string kind, string message) { throw new NotImplementedException("issue 9"); }
    }
}
