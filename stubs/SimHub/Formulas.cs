// Stands in for the host's formula types, which no registry serves: an expression as the
// settings keep it, and an engine that evaluates it with the NCalc package against the host's
// properties.
using System;
using NCalc;
using Newtonsoft.Json;
using SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating;

namespace SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating
{
    public class ExpressionValue
    {
        public string Expression { get; set; }

        [JsonIgnore]
        public bool ExpressionIsNullOrWhiteSpace => string.IsNullOrWhiteSpace(Expression);
    }
}

namespace SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon
{
    public class NCalcEngineBase
    {
        /// <summary>
        /// Each [name] takes its value from PluginManager.Properties; an unknown name fails the
        /// evaluation. The description names the caller in the error.
        /// </summary>
        public object ParseValue(ExpressionValue value, Func<string> description)
        {
            var expression = new Expression(value.Expression);
            expression.EvaluateParameter += delegate (string name, NCalc.Handlers.ParameterEventArgs args)
            {
                object found;
                if (!PluginManager.Properties.TryGetValue(name, out found))
                    throw new ArgumentException(description() + ": unknown property " + name);
                args.Result = found;
            };
            return expression.Evaluate();
        }
    }
}
