namespace QVSImageService.My
{
    [System.CodeDom.Compiler.GeneratedCode("MyTemplate","10.0.0.0")]
    [Microsoft.VisualBasic.HideModuleName]
    internal static class MyProject
    {
        private static readonly MyComputer m_Computer = new MyComputer();

        internal static MyComputer Computer
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return m_Computer;
            }
        }
    }
}
