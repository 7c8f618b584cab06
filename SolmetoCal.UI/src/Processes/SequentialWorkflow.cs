/*
 * Runs a chain of states keyed by an enum, where each State holds enter, action and exit delegates
 * plus a reference to the State that follows it. default(TEnum) means no state, so it cannot be
 * the starting state, and reaching it ends a run. Callers add states, call SetStartingState and
 * then RunWorkflow. RunWorkflow enters the start state and repeats action-then-transition until
 * the state becomes default or the token is cancelled.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SolmetoCal.UI.Processes
{
    public class State
    {
        public State NextState { get; private set; }
        public DelegateAsync OnEnter;
        public DelegateAsync OnAction;
        public DelegateAsync OnExit;

        public State() { }
        public State(State nextState, DelegateAsync onEnter, DelegateAsync onAction, DelegateAsync onExit = null)
        {
            this.NextState = nextState;
            this.OnEnter = onEnter;
            this.OnAction = onAction;
            this.OnExit = onExit;

        }
    }
    public class SequentialWorkflow<TEnum>
    {
        private readonly ILog LCLog = LogManager.GetLogger("UI");
        public Dictionary<TEnum, State> WorkflowStates { get; private set; } = new Dictionary<TEnum, State>();
        private TEnum StartingState { get; set; }
        public TEnum CurrentState { get; private set; }

        public SequentialWorkflow() { }
        public SequentialWorkflow(Dictionary<TEnum, State> states)
        {
            this.WorkflowStates = states;
        }
        public void SetStartingState(TEnum stateId)
        {
            // Add states before choosing the start; an id that has not been added throws here.
            if (!WorkflowStates.ContainsKey(stateId))
                throw new InvalidOperationException(string.Format("State {0} hasn't been defined.", stateId));
            StartingState = stateId;
        }

        /// <summary>
        /// Runs the workflow sequentially until it arrives at the last state.
        /// </summary>
        public void RunWorkflow(CancellationToken token)
        {
            StartWorkflow(token);

            while (!CurrentState.Equals(default(TEnum)) && !token.IsCancellationRequested)
            {
                token.ThrowIfCancellationRequested();
                // OnEnter and OnAction are invoked without a null check, so every reachable state
                // needs both; only OnExit may be left null.
                WorkflowStates[CurrentState].OnAction(token);
                Transition(token);
            }
            Console.WriteLine("Workflow Finished");
        }

        /// <summary>
        /// Sets the workflow stateID to the starting state.
        /// </summary>
        public void StartWorkflow(CancellationToken token)
        {
            if (StartingState.Equals(default(TEnum)))
                throw new Exception("Starting state hasn't been defined.");

            CurrentState = StartingState;
            WorkflowStates[CurrentState].OnEnter(token);
        }
        /// <summary>
        /// Sets the workflow stateID to default, indicating the workflow has finished.
        /// </summary>
        public void StopWorkflow()
        {
            CurrentState = default(TEnum);
        }
        /// <summary>
        /// Performs the transition to the next state, running any code in the OnExit and OnEntry methods defined.
        /// </summary>
        public void Transition(CancellationToken token)
        {
            if (CurrentState.Equals(default(TEnum)))
                throw new Exception("No workflow running.");

            if (WorkflowStates[CurrentState].OnExit != null)
                WorkflowStates[CurrentState].OnExit(token);

            // The next key is found by searching the dictionary for the NextState object. For a
            // run to end, the last state's NextState must be a State stored under default(TEnum),
            // and that State's OnEnter is then skipped.
            CurrentState = GetStateID(WorkflowStates[CurrentState].NextState);
            if (!CurrentState.Equals(default(TEnum)))
                WorkflowStates[CurrentState].OnEnter(token);
        }

        public void AddState(TEnum stateId, State state)
        {
            // Overwrites any state already stored under the same key.
            WorkflowStates[stateId] = state;
        }

        public void RemoveState(TEnum stateId)
        {
            WorkflowStates.Remove(stateId);
        }

        public TEnum GetStateID(State state)
        {
            // State defines no Equals, so the match is by reference. A State stored under several
            // keys returns whichever key enumeration reaches first, and a NextState that is not
            // stored throws.
            if (!WorkflowStates.ContainsValue(state))
                throw new Exception("State can't be found.");

            return WorkflowStates.Where(s => s.Value == state).FirstOrDefault().Key;
        }
    }
}
