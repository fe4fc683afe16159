// Stand-in for the outside comms library CommsLibNetX: a message that Comms can send.
namespace CommsLibNetX
{
   public interface IMessage
   {
   }
}
