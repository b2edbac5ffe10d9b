// Stand-in for Prime31 StateKit (Prime31.StateKit): the base of one state of an SKStateMachine.
namespace Prime31.StateKit
{
	public abstract class SKState<T>
	{
		protected SKStateMachine<T> _machine;
		protected T _context;

		internal void setMachineAndContext(SKStateMachine<T> machine, T context)
		{
			_machine = machine;
			_context = context;
		}

		/// <summary>Called when the machine enters this state.</summary>
		public virtual void begin()
		{
		}

		public virtual void reason()
		{
		}

		public abstract void update(float deltaTime);

		/// <summary>Called when the machine leaves this state.</summary>
		public virtual void end()
		{
		}

		/// <summary>The state's number in the owner's own enum of states.</summary>
		public virtual int GetStateEnum()
		{
			return 0;
		}
	}
}
