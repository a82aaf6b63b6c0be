/*
 * Checks the source text that the step code generators produce for the driver loaded through
 * TestHost, in C# and in Visual Basic. Each test builds a connect, do or register-event step,
 * passes it to a generator and compares the joined statements with an exact or leading string. The
 * constructor registers the loaded source under the name "driver", which every step uses as its
 * InstrumentName. Dispose removes that entry and disposes the source, so the shared LoadedSources
 * registry does not carry a source from one test into the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Keysight.CommandExpert.DataModel.Sequence;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.Extensions;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.StepGenerator;
using Keysight.CommandExpert.Sources.IviNet.CodeGeneration;
using Xunit;

namespace IviNetSource.Tests
{
    public class CodeGenerationTests : IDisposable
    {
        private readonly ISource _source = TestHost.Load();

        public CodeGenerationTests()
        {
            ResourceStepExtensions.LoadedSources["driver"] = _source;
        }

        public void Dispose()
        {
            ResourceStepExtensions.LoadedSources.Remove("driver");
            _source.Dispose();
        }

        /// <summary>
        /// Joins the declarations, the statement, the post-invoke statements and the finalize
        /// statements in that order, one per line and each trimmed. Null lists, null statements and
        /// null texts are skipped, so a generator may leave any part out; for TryFetch the
        /// declaration of the out variable therefore comes before the call.
        /// </summary>
        private static string Code(ResourceStepCodeGenerator generator, ResourceStep step, string language = "CSharp")
        {
            var code = generator.Generate(step, new CodeGenerationContext(language));
            var all = (code.Declarations ?? new ICodeStatement[0]).Concat(new[] { code.Statement })
                .Concat(code.PostInvoke ?? new ICodeStatement[0]).Concat(code.Finalize ?? new ICodeStatement[0]);
            return string.Join("\n", all.Where(s => s != null && s.Text != null).Select(s => s.Text.Trim()));
        }

        /// <summary>
        /// Gives the step one output per return value of the chosen syntax, each an empty
        /// ValueParameter; with no variable named, the generator declares its own, such as retval1,
        /// val1 or reading1.
        /// </summary>
        private DoStep Do(string path, int syntax, params StepParameter[] inputs)
        {
            var outputs = ((IBehavior)_source.Node(path).Resource).Syntaxes[syntax].ReturnValues;
            return new DoStep
            {
                InstrumentName = "driver",
                PathText = path,
                SyntaxIndex = syntax,
                Inputs = inputs.ToList(),
                Outputs = outputs.Select(r => (StepParameter)new ValueParameter(null)).ToList()
            };
        }

        [Fact]
        public void ConnectStepConstructsTheDriverAndClosesIt()
        {
            // The option after the comma in Address is split off by the generator: the expected
            // code passes the bare address as the resource name, false for idQuery and reset, and
            // "Cache=false" as the option string.
            var step = new ConnectStep { InstrumentName = "driver", SourceManagerName = "IVI.NET", CommandSetId = TestHost.Install().Guid, Address = TestHost.Address + ",Cache=false" };

            Assert.Equal("SimInstruments.SimDmm driver = new SimDmm(\"" + TestHost.Address + "\", false, false, \"Cache=false\");\ndriver.Close();",
                Code(new ConnectStepCsharpCodeGenerator(), step));
            Assert.Equal("Dim driver As SimInstruments.SimDmm = New SimDmm(\"" + TestHost.Address + "\", false, false, \"Cache=false\")\ndriver.Close",
                Code(new ConnectStepVBCodeGenerator(), step, "VisualBasic"));
        }

        [Fact]
        public void DoStepOnARepeatedCapabilityIndexesInCSharpAndUsesItemInVB()
        {
            // The first input is the channel name, which becomes the indexer argument; the second
            // is the sample count passed to Measure.
            var step = Do("ISimDmm/Channels/Item/Measure", 0, new ValueParameter("CH1"), new ValueParameter("2"));

            Assert.Equal("double retval1 = ((ISimDmm)(driver)).Channels[\"CH1\"].Measure(2);", Code(new DoStepCsharpCodeGenerator(), step));
            Assert.Equal("Dim retval1 As Double = CType(driver,ISimDmm).Channels.Item(\"CH1\").Measure(2)", Code(new DoStepVBCodeGenerator(), step, "VisualBasic"));

            // With variable references, names are emitted unquoted and the result is assigned to
            // the existing variable with no declaration.
            step.Inputs = new List<StepParameter> { new VariableReference("channel"), new VariableReference("count") };
            step.Outputs = new List<StepParameter> { new VariableReference("reading") };
            Assert.Equal("reading = ((ISimDmm)(driver)).Channels[channel].Measure(count);", Code(new DoStepCsharpCodeGenerator(), step));
        }

        [Fact]
        public void DoStepWithAnOutParameterDeclaresIt()
        {
            var step = Do("ISimDmm/TryFetch", 0);

            Assert.Equal("double reading1;\nbool retval1 = ((ISimDmm)(driver)).TryFetch(out reading1);", Code(new DoStepCsharpCodeGenerator(), step));

            // Naming the out output drops the generated declaration and passes that variable
            // directly.
            step.Outputs[0] = new VariableReference("last");
            Assert.Equal("bool retval1 = ((ISimDmm)(driver)).TryFetch(out last);", Code(new DoStepCsharpCodeGenerator(), step));
        }

        [Fact]
        public void DoStepOnAGenericMethodPassesItsTypeArguments()
        {
            ((IBehavior)_source.Node("ISimDmm/ReadAs").Resource).GenericParameters = new[] { typeof(double) };
            // GenericTypeParameters names the type in full, while the generated code uses the
            // language keyword: double in C#, Double in VB.
            var step = Do("ISimDmm/ReadAs", 0);
            step.GenericTypeParameters = new[] { "System.Double" };

            Assert.Equal("double retval1 = ((ISimDmm)(driver)).ReadAs<double>();", Code(new DoStepCsharpCodeGenerator(), step));
            Assert.Equal("Dim retval1 As Double = CType(driver,ISimDmm).ReadAs(Of Double)", Code(new DoStepVBCodeGenerator(), step, "VisualBasic"));
        }

        [Fact]
        public void DoStepOnAPropertyReadsAndAssignsIt()
        {
            Assert.Equal("double val1 = ((ISimDmm)(driver)).Range;", Code(new DoStepCsharpCodeGenerator(), Do("ISimDmm/Range", 0)));
            // Syntax 1 of a property is its setter; the value "5.5" gets the suffix D as a C#
            // double literal, and R in Visual Basic.
            Assert.Equal("((ISimDmm)(driver)).Range = 5.5D;", Code(new DoStepCsharpCodeGenerator(), Do("ISimDmm/Range", 1, new ValueParameter("5.5"))));
            Assert.Equal("((ISimDmm)(driver)).DisplayText = \"READY\";", Code(new DoStepCsharpCodeGenerator(), Do("ISimDmm/DisplayText", 0, new ValueParameter("READY"))));
            Assert.Equal("CType(driver,ISimDmm).Channels.Item(\"CH2\").Offset = 0.5R",
                Code(new DoStepVBCodeGenerator(), Do("ISimDmm/Channels/Item/Offset", 1, new ValueParameter("CH2"), new ValueParameter("0.5")), "VisualBasic"));
        }

        [Fact]
        public void RegisterEventStepAddsAHandler()
        {
            // Only the opening of the handler is compared, so the lambda body the generators emit
            // is not checked.
            var step = new RegisterEventStep { InstrumentName = "driver", PathText = "ISimDmm/MeasurementCompleted", HierarchyName = _source.DefaultHierarchy, Outputs = { new ValueParameter(null) } };

            Assert.StartsWith("((ISimDmm)(driver)).MeasurementCompleted += (s, e) =>", Code(new RegisterEventStepCsharpCodeGenerator(), step));
            Assert.StartsWith("AddHandler CType(driver,ISimDmm).MeasurementCompleted, Sub(s, e)", Code(new RegisterEventStepVBCodeGenerator(), step, "VisualBasic"));
        }
    }
}
