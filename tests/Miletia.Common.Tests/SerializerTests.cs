using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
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

        [Fact]
        public void BinaryReadsAnEnlistmentAndRefusesOtherTypes()
        {
            var enlistment = new Miletia.Common.Enlistment.Enlistment(Guid.NewGuid(), "https://manager", 8080, 443) { Ip = "10.0.0.2" };
            var read = Assert.IsType<Miletia.Common.Enlistment.Enlistment>(BinarySerializer.ByteArrayToObject(BinarySerializer.ObjectToByteArray(enlistment)));
            Assert.Equal(enlistment.ManagerGuid, read.ManagerGuid);
            Assert.Equal("10.0.0.2", read.Ip);
            Assert.Equal(443, read.PortSSL);

            Assert.Throws<SerializationException>(() => BinarySerializer.ByteArrayToObject(BinarySerializer.ObjectToByteArray(new ArrayList { "text" })));
        }
    }
}
