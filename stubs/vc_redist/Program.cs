// Stand-in for Microsoft's Visual C++ runtime installer, vc_redist.x64.exe, which can't be had
// here. It installs nothing: it exits 0 when it is given /install, and 1 otherwise.
using System;

static class Program
{
    static int Main(string[] args){return Array.IndexOf(args,"/install")>=0?0:1;}
}
