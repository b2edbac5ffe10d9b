// Stand-in for Prime31 StateKit (Prime31.StateKit): a machine holding one state object per state type.
using System;
using System.Collections.Generic;

namespace Prime31.StateKit
{
	public class SKStateMachine<T>
	{
		T _context;
		Dictionary<Type, SKState<T>> _states = new Dictionary<Type, SKState<T>>();

		public SKState<T> currentState { get; private set; }
		public SKState<T> previousState { get; private set; }

		/// <summary>The initial state is added like any other and entered at once.</summary>
		public SKStateMachine(T context, SKState<T> initialState)
		{
			_context = context;
			addState(initialState);
			currentState = initialState;
			currentState.begin();
		}

		public void addState(SKState<T> state)
		{
			state.setMachineAndContext(this, _context);
			_states[state.GetType()] = state;
		}

		/// <summary>
		/// Changing to the current state's type does nothing and returns the current state.
		/// previousState is set before the new state's begin(), so begin() can read it.
		/// </summary>
		public R changeState<R>() where R : SKState<T>
		{
			Type newType = typeof(R);
			if (currentState != null && currentState.GetType() == newType)
			{
				return (R)currentState;
			}

			SKState<T> next;
			if (!_states.TryGetValue(newType, out next))
			{
				throw new Exception(GetType() + ": state " + newType + " does not exist. Did you forget to add it by calling addState?");
			}

			if (currentState != null)
			{
				currentState.end();
			}
			previousState = currentState;
			currentState = next;
			currentState.begin();
			return (R)currentState;
		}
	}
}
