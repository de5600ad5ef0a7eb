using System;
using System.Collections.Generic;
using dradaria.agent.framework.util;

namespace dradaria.agent.ReactiveManagement
{
    public class ReactiveFileSystemController : IReactiveToolController
    {
        public string FilePath { get; set; }
        public string PathDepth { get; set; }
        public string XmlResultFileNameFullPath { get; set; }

        public object GetResponseData(out string returnMessage) { throw new NotImplementedException("issue 9"); }
        public Result SendFile(string uri, string path, string target, string conflictMode, bool execute) { throw new NotImplementedException("issue 9"); }
        public List<Result> Retrieve(string uri, string path, List<string> targets, bool execute, out string msg) { throw new NotImplementedException("issue 9"); }
        public List<Result> RetrieveLogs(string uri, string path, List<string> targets, bool execute, out string msg) { throw new NotImplementedException("issue 9"); }
        public bool Delete(string path, bool execute, out string msg) { throw new NotImplementedException("issue 9"); }
        public Result Copy(string sourcePath, string path, string targetId, string conflictMode, bool execute) { throw new NotImplementedException("issue 9"); }
        public bool Rename(string source, string dest, out string msg) { throw new NotImplementedException("issue 9"); }
    }
}
