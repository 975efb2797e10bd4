using System;
using System.Reflection;
using Microsoft.CSharp;
using System.CodeDom.Compiler;

namespace Cylarel.Utilities
{
	public class Evaluator
	{           
		private string         expression;
		private Object         executor;
		private Assembly       assembly;
		private Type           type;

		public Evaluator()
		{
		}

		public Evaluator(string expression)
		{
			Expression = expression;
		} 

		public Object Executor
		{
			get{return executor;}
		}
 
		/// <summary>
		/// Setting the expression compiles it at once as the body of class
		/// EvaluatorAssembly.Evaluator, so the text must be member declarations (methods, fields),
		/// not a bare expression.
		/// </summary>
		public string Expression
		{
			get {return expression;}     
            
			set 
			{
				expression = value;

				CSharpCodeProvider csp = new CSharpCodeProvider();                
				ICodeCompiler       icc = csp.CreateCompiler();
                            
				// Frame the entire expression within an evaluator class
				// so it can be compiled as a complete source unit in itself.
 
				CompilerParameters cp = new CompilerParameters();
				// The compiled assembly is loaded into the current application domain and stays
				// there; every new expression adds another assembly.
				cp.GenerateInMemory = true; 

				string s = "using System;" +
					"namespace EvaluatorAssembly" +
					"{" +
					"  public class Evaluator" +
					"  {" + 
					expression + 
					"  }" +
					"}";
 
				// Compile the source unit and load the compiled
				// assembly in memory.
 
				CompilerResults cr = 
					icc.CompileAssemblyFromSource(cp, s);
 
				// Compile errors are not checked here; they surface when the compiled assembly or
				// its type is used.
				assembly = cr.CompiledAssembly;                
 
				// Extract the evaluator type from the assembly
				// and create an instance of it.
 
				type = assembly.GetType("EvaluatorAssembly.Evaluator");
 
				executor = Activator.CreateInstance(type);
			}
		}
 
		/// <summary>
		/// Looks up a public method of the compiled class by name and parameter types; call it with
		/// Executor as the target.
		/// </summary>
		public MethodInfo this[string name, Type[] types]
		{ 
			get{return type.GetMethod(name, types);}
		}      
	}
}
