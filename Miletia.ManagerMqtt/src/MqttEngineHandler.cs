/*
 * Callback type that receives one MqttEngine and returns nothing.
 */
namespace Miletia.ManagerMqtt
{
   public delegate void MqttEngineHandler(MqttEngine mqttEngine);
}
