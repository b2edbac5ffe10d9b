// Stand-in for UnitySocketIO (SocketIO): the socket component, of which only the live instance is read.
using UnityEngine;

namespace SocketIO
{
	public class SocketIOComponent : MonoBehaviour
	{
		public static SocketIOComponent instance;

		void Awake()
		{
			if (instance == null)
			{
				instance = this;
			}
		}
	}
}
