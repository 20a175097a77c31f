/*
 * Compiles each expression as the right side of a boolean assignment in a generated class, runs
 * it, and combines the results with AND or OR logic. It stops at the first result that settles the
 * outcome. Deriving from MarshalByRefObject lets an instance be called by reference across
 * application domains.
 */
using System;
using System.CodeDom.Compiler;
using Microsoft.CSharp;

namespace Player.Core.Services.DesignCondition
{
    public class CompilerRunner:MarshalByRefObject
    {
        public bool Run( string[] expressions, bool isLogicalOperatorAnd)
        {
            var ret = false;

            using ( var csharpCodeProvider = new CSharpCodeProvider() )
            {
                var compilerParameters = new CompilerParameters();
                compilerParameters.GenerateExecutable = false;
                compilerParameters.GenerateInMemory = true;

                foreach ( var exp in expressions )
                {
                    // The expression must be valid C# of type bool, e.g. "3 > 2". Doubled braces
                    // come out as literal braces after string.Format.
                    var newCls = string.Format( @"using System;
                        public class DynamicClass
                        {{
                            public static bool BooleanTest()
                            {{
                                bool b = {0};
                                return b;
                            }}
                        }}", exp );

                    var compilerResults = csharpCodeProvider.CompileAssemblyFromSource( compilerParameters, new[] { newCls } );

                    if ( compilerResults.Errors.HasErrors )
                    {
                        // Only the text of the first compiler error is reported.
                        throw new Exception( compilerResults.Errors[ 0 ].ErrorText );
                    }

                    var obj = compilerResults.CompiledAssembly.GetType( "DynamicClass" ).GetMethod( "BooleanTest" ).Invoke( null, null );

                    if ( obj != null )
                    {
                        ret = (bool)obj;
                        // With AND, the first false returns false at once. With OR, the first true
                        // returns true at once. Otherwise ret keeps the last result; for AND over
                        // {"1 < 2", "2 < 3"} that is true, and with no expressions it is false.
                        if ( !ret & isLogicalOperatorAnd ) return false;
                        if ( ret && !isLogicalOperatorAnd ) return true;
                    }
                }
            }

            return ret;
        }
    }
}
