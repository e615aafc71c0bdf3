using System.IO;
using Miletia.Common.Command;
using Miletia.Common.Commands.Plugin;
using Miletia.Common.Models;
using Miletia.Common.Models.Plugin;
using Miletia.Common.Serialization;
using Xunit;

namespace Miletia.Common.Tests
{
    public class SerializerTests
    {
        private static Wrapper RoundTrip(ISerializer serializer)
        {
            var command = new PluginCommand { Model = new PluginModel { PluginAgentName = "Inventory", Action = "Scan" } };
            var response = new CommandResponse
            {
                ResponseValue = new ModelList<IModelCommand>(new IModelCommand[] { command.Model })
            };
            var wrapper = new Wrapper(command);
            wrapper.Transform2Multi();
            wrapper.Add(response);
            wrapper.Add(new CommandResponse { ResponseValue = new ModelError { MessageNumber = 2101252, Message = "Adapter not found" } });

            var bytes = serializer.Serialize(wrapper);
            return (Wrapper)serializer.DeSerialize(new MemoryStream(bytes));
        }

        private static void AssertSame(Wrapper wrapper)
        {
            var items = Assert.IsType<Wrapper.WrapperMulti>(wrapper.Object);
            Assert.Equal("Scan", Assert.IsType<PluginCommand>(items[0]).Model.Action);
            var list = Assert.IsType<ModelList<IModelCommand>>(((CommandResponse)items[1]).ResponseValue);
            Assert.Equal("Inventory", Assert.IsType<PluginModel>(list[0]).PluginAgentName);
            Assert.Equal("Adapter not found", Assert.IsType<ModelError>(((CommandResponse)items[2]).ResponseValue).Message);
        }

        [Fact]
        public void JsonKeepsCommandModelListAndErrorTypes()
        {
            AssertSame(RoundTrip(Serializer.GetSerializer("application/json")));
        }

        [Fact]
        public void XmlKeepsCommandModelListAndErrorTypes()
        {
            AssertSame(RoundTrip(Serializer.GetSerializer()));
        }
    }
}
