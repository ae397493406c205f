/*
 * Schedules timed presentation actions as nodes keyed by IID and channel, and plays them back in
 * time order. Building an active Presentation opens it on the PresentationQueue singleton, which
 * nests it under whichever presentation is open. Code then adds nodes at times relative to the
 * presentation's begin plus its running offset. Dispose closes it: a nested presentation hands the
 * current slot back to its parent and advances the parent's offset, and a root merges its whole
 * tree into the queue's priority queue. That merge shifts the nodes later so they don't start
 * before earlier nodes on the same IID and an overlapping channel have ended.
 * PresentationQueue.Update, called repeatedly, runs each node's action once its time is reached
 * and keeps nodes with length, or not released, in a running list until they end. A
 * PresentationQueue must be constructed before any active Presentation or node is created, and
 * presentations must be closed or cancelled innermost first.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{

    /// <summary>
    /// One scheduled step: an absolute start time (seconds on UnityEngine.Time.time), a length, an
    /// optional action, and a creation counter used to break ties.
    /// </summary>
    public class PresentationNode : System.IComparable<PresentationNode>
	{
		public IID iid;
		public PresentationChannel channel;
		public System.Action action;
		public float time;
		public float length;
		public int counter;
		/// <summary>
		/// When false, the node stays in the queue's running list after its end time until this is
		/// set back to true.
		/// </summary>
		public bool released = true;

		public PresentationNode(IID iid, PresentationChannel channel, float time, float length, System.Action action)
		{
			this.iid = iid;
			this.channel = channel;
			this.time = time;
			this.length = length;
			this.action = action;
			// Takes the next value of the queue's shared counter, so PresentationQueue.Instance
			// must exist before any node is created.
			this.counter = PresentationQueue.IncrementCounter();
		}

		/// <summary>
		/// Orders by start time, then by creation counter, so nodes scheduled for the same moment
		/// run in the order they were created; e.g. two nodes at time 5 with counters 7 and 9
		/// compare as -1 for the first. A null other sorts first.
		/// </summary>
		public int CompareTo(PresentationNode other)
		{
			if (other == null)
			{
				return 1;
			}
			else if (this.time < other.time)
			{
				return -1;
			}
			else if (this.time > other.time)
			{
				return 1;
			}
			else if (this.counter < other.counter)
			{
				return -1;
			}
			else if (this.counter > other.counter)
			{
				return 1;
			}
			else
			{
				return 0;
			}
		}
	}

    public class Presentation : System.IDisposable
	{
		/// <summary>
		/// Built by the private constructor, so active stays false and every method that checks
		/// active does nothing; Build returns this shared instance when the game is not presenting.
		/// </summary>
		public static Presentation NullInstance = new Presentation();

		public Presentation parent;
		public List<Presentation> children;
		public Dictionary<IID, List<PresentationNode>> nodes;
		public float begin;
		/// <summary>
		/// Seconds past begin where the next relative node time 0 falls; Close and mergeToParent
		/// push it forward as children finish.
		/// </summary>
		public float offsetTime;

		public float CurrentTime { get { return offsetTime; } }

		private bool active;
		public string DebugDesc { get {return "";} set{} }

		public bool IsActive { get { return this.active; } }

		public static Presentation Build(SGame sgame, string desc = "")
		{
            return sgame.IsPresentation ? new Presentation(desc) : NullInstance;
		}

		private Presentation()
		{
		}

		public Presentation(string desc)
		{
			this.active = true;
			this.begin = UnityEngine.Time.time;
			this.offsetTime = 0.0f;
			this.DebugDesc = desc;
			// Opening here makes this the queue's current presentation and a child of the one that
			// was open before, so it must later be closed by Dispose or Cancel.
			PresentationQueue.Instance.Open(this);
		}

        public void AddChild (Presentation child)
		{
			if(this.active)
			{
				child.parent = this;
				if(this.children == null)
				{
					this.children = new List<Presentation>();
				}
				this.children.Add(child);
                // A child may not start before the parent's current point; e.g. parent begin 10
                // and offset 2 raise a child begin of 11 to 12.
                child.begin = BrisaTec.Util.XMath.Max(child.begin, begin + offsetTime);
			}
		}

        public void RemoveChild (Presentation child)
		{
			if(this.active)
			{
				if(XDebug.Verify(this.children != null))
				{
					this.children.Remove(child);
				}
			}
		}

		public void Dispose()
		{
			if(this.active)
			{
				this.active = false;
				// Close requires this to be the queue's current presentation, so nested
				// presentations must be disposed innermost first.
				PresentationQueue.Instance.Close(this);
			}
		}

		public void Cancel()
		{
			if(this.active)
			{
				this.active = false;
				// Unlike Dispose, this never merges this presentation's nodes anywhere: it is
				// detached from its parent and the parent becomes current again.
				PresentationQueue.Instance.Cancel(this);
			}
		}

		public void MergeChildren()
		{
			if(this.active)
			{
				PresentationQueue.MergeChildren(this);
			}
		}

		/// <summary>
		/// Converts the relative begin to an absolute time, begin + offsetTime + relative begin;
		/// e.g. begin 10, offset 3 and relative 0.5 give 13.5. Returns null on an inactive
		/// presentation, so callers of the public overloads must allow for a null node.
		/// </summary>
		private PresentationNode sequence(IID iid, PresentationChannel channel, float begin, float length, System.Action action, bool released = true)
		{
			if(this.active)
			{
				if(this.nodes == null)
				{
					this.nodes = new Dictionary<IID, List<PresentationNode>>();
				}
				List<PresentationNode> nodelist;
				if(!this.nodes.TryGetValue(iid, out nodelist))
				{
					nodelist = new List<PresentationNode>();
					this.nodes.Add(iid, nodelist);
				}
				var node = new PresentationNode(iid, channel, this.begin + this.offsetTime + begin, length, action);
				node.released = released;
				nodelist.Add(node);
				return node;
			}
			return null;
		}

		/// <summary>
		/// A node with no action, on every channel by default; it only occupies time so that later
		/// merges are pushed past it.
		/// </summary>
		public PresentationNode Block(IID iid, PresentationChannel channel = PresentationChannel.All, float begin = 0f, float length = 0f)
		{
			return this.sequence(iid, channel, begin, length, null);
		}

		public PresentationNode Sequence(IID iid, PresentationChannel channel, float begin, float length, System.Action action)
		{
			return this.sequence(iid, channel, begin, length, action);
		}

		public PresentationNode Sequence(IID iid, PresentationChannel channel, float begin, float length, bool release, System.Action action)
		{
			return this.sequence(iid, channel, begin, length, action, release);
		}

		public PresentationNode Sequence(IID iid, PresentationChannel channel, float begin, float length, bool released)
		{
			return this.sequence(iid, channel, begin, length, null, released);
		}

		public PresentationNode Sequence(IID iid, float begin, float length, System.Action action)
		{
			return this.sequence(iid, PresentationChannel.All, begin, length, action);
		}

		public PresentationNode Sequence(IID iid, PresentationChannel channel, float begin, System.Action action)
		{
			return this.sequence(iid, channel, begin, 0.0f, action);
		}

		public PresentationNode Sequence(IID iid, float begin, System.Action action)
		{
			return this.sequence(iid, PresentationChannel.All, begin, 0.0f, action);
		}

		/// <summary>
		/// Returns the latest node end relative to begin, or 0 when there are no matching nodes or
		/// the presentation is inactive. Children's nodes only count after MergeChildren has moved
		/// them here.
		/// </summary>
		public float GetLastNodeEndTime(System.Func<IID, PresentationChannel, bool> filter=null)
		{
			if(!this.active)
				return 0f;

			var time = begin;
			if (nodes != null)
			{
				foreach(var kv in nodes)
				{
					foreach(var node in kv.Value)
					{
						if(filter == null || filter(node.iid, node.channel))
						{
							var end = node.time + node.length;
							if(end > time)
							{
								time = end;
							}
						}
					}
				}
			}
			return time - begin;
		}

		public void SetCurrentTime(float timeOffset)
		{
			if(this.active)
			{
				this.offsetTime = timeOffset;
			}
		}

		public void IncrementCurrentTime(float timeOffset)
		{
			if(this.active)
			{
				this.offsetTime += timeOffset;
			}
		}

        /// <summary>
        /// Moves this presentation, its nodes and every descendant earlier by the same amount, so
        /// relative spacing is kept; negative amounts are rejected. Unlike most members it also
        /// runs on an inactive presentation.
        /// </summary>
        public void ShiftBeginTimeBackwards (float shiftTime = 0f)
		{
            if (!XDebug.Verify(shiftTime >= 0f))
            {
                return;
            }

			this.begin -= shiftTime;
			if (nodes != null)
			{
				foreach(var list in nodes.Values)
				{
					foreach(var node in list)
					{
						node.time -= shiftTime;
					}
				}
			}

			if (children != null)
			{
                foreach (var child in children)
				{
					child.ShiftBeginTimeBackwards(shiftTime);
				}
			}
		}

		public void UpdateTimeToCurrent(float timeOffset = 0.0f)
		{
			if(this.active)
			{
				// Children are merged first so that their nodes count toward the last end time.
				this.MergeChildren();
				var lastEndTime = this.GetLastNodeEndTime();
				// Clamped so that a negative timeOffset can never move the current point before
				// begin.
				this.SetCurrentTime(BrisaTec.Util.XMath.Max(0, lastEndTime + timeOffset));
			}
		}

        public void UpdateTimeToCurrent(System.Func<IID, PresentationChannel, bool> filter)
        {
            if (this.active)
            {
                this.MergeChildren();
                var lastEndTime = this.GetLastNodeEndTime(filter);
                this.SetCurrentTime(lastEndTime);
            }
        }

    }

    /// <summary>
    /// Global playback state: the pending priority queue, the running list, the open presentation
    /// and the earliest begin time for new root presentations.
    /// </summary>
    public class PresentationQueue
	{
		private int counter;

        private BrisaTec.Util.PriorityQueue<PresentationNode> pqueue = new BrisaTec.Util.PriorityQueue<PresentationNode>();

		private List<PresentationNode> running = new List<PresentationNode>();

		private Presentation current;
		private float begin;

		private static PresentationQueue instance;

		public PresentationQueue ()
		{
			// The last queue constructed becomes the singleton used by every Presentation and
			// node.
			instance = this;
		}

		public static PresentationQueue Instance
		{
			get { return instance; }
		}

		public static bool IsInstantiated {get {return instance != null;}}

		public static int IncrementCounter()
		{
			// Returns the value before incrementing, so the first node gets 0 and each later node
			// gets a larger number.
			return instance.counter++;
		}

		public Presentation Current
		{
			get {return this.current;}
		}

		public bool Empty { get { return this.current == null && this.pqueue.Count == 0 && this.running.Count == 0; } }

		public void Open(Presentation presentation)
		{
			if(this.current != null)
			{
				this.current.AddChild(presentation);
			}
			this.current = presentation;
			// Presentations opened here cannot begin before the queue's begin, which
			// UpdateTimeToCurrent raises to the end of everything already scheduled.
			presentation.begin = BrisaTec.Util.XMath.Max(presentation.begin, this.begin);
		}

		public void Cancel(Presentation presentation)
		{
			if(!XDebug.Verify(this.current == presentation))
			{
				return;
			}
			if(presentation.parent != null)
			{
				presentation.parent.RemoveChild(presentation);
			}
			// For a root presentation the parent is null, so no presentation remains open.
			this.current = presentation.parent;
		}

		//single out the "presentation" over the merged timeline
		public void Close(Presentation presentation)
		{
			if(!XDebug.Verify(this.current == presentation))
			{
				return;
			}
			if(presentation.parent == null)
			{
				this.mergeToTrunk(presentation);
			}
			else
			{
				this.current = presentation.parent;
				// Example: a child at begin 12 with offset 3 ends at 15; a parent at begin 10 with
				// offset 2 sits at 12, so its offset becomes 5 and its next node starts at 15.
				if(presentation.begin + presentation.offsetTime > this.current.begin + this.current.offsetTime)
				{
					this.current.offsetTime = presentation.begin + presentation.offsetTime - this.current.begin;
				}
			}
		}

		/// <summary>
		/// Returns the largest delay needed over all IIDs present in both the presentation and
		/// dest, or 0 when either side has no nodes. The whole presentation is then shifted by this
		/// one value, which keeps its internal spacing.
		/// </summary>
		private static float calculateOffset (Presentation presentation, Dictionary<IID, List<PresentationNode>> dest)
		{
			float offset = 0;
			if(presentation.nodes != null && dest != null)
			{
				foreach(var kv in presentation.nodes)
				{
					List<PresentationNode> destlist;
					if(dest.TryGetValue(kv.Key, out destlist))
					{
						offset = BrisaTec.Util.XMath.Max(offset, calculateOffset(presentation.begin, kv.Value, destlist));
					}
				}
			}
			return offset;
		}

		private static float calculateOffset (float begin, List<PresentationNode> srclist, List<PresentationNode> destlist)
		{
			float offset = 0f;
			if(srclist != null && destlist != null)
			{
				foreach(var src in srclist)
				{
					foreach(var dest in destlist)
					{
						// A pair conflicts when both have the same IID, their channel flags share
						// a bit, and the source starts before the destination ends. Example: a
						// destination at 5 with length 2 ends at 7, so a source at 6 needs an
						// offset of 1.
						if(src.iid == dest.iid && (src.channel & dest.channel) != 0 && src.time < dest.time + dest.length)
						{
							//current node begins before destination, maybe destination node ends after current node begins
							offset = BrisaTec.Util.XMath.Max(offset, dest.time + dest.length - src.time);
						}
					}
				}
			}
			return offset;
		}

		//propagate the presentation nodes up to the root node
		public static void MergeChildren(Presentation presentation)
		{
			if(presentation.children != null)
			{
				foreach(var child in presentation.children)
				{
					XDebug.Verify(child.parent == presentation);
					mergeToParent(child);
				}
				presentation.children = null;
			}
		}

		private static void mergeToParent(Presentation presentation)
		{
			//adjust the time of the nodes since they're being propagated upwards
            MergeChildren(presentation);

            var parent = presentation.parent;
            if (parent.nodes == null)
			{
				// When the parent has nothing scheduled, the child's dictionary is adopted as is
				// and no offset is applied.
				parent.nodes = presentation.nodes;
			}
			else
			{

				var offset = calculateOffset(presentation, parent.nodes);

				if(presentation.nodes != null)
				{
					foreach(var kv in presentation.nodes)
					{
						List<PresentationNode> nodelist;
						if(!parent.nodes.TryGetValue(kv.Key, out nodelist))
						{
							nodelist = new List<PresentationNode>();
							parent.nodes.Add(kv.Key, nodelist);
						}
						foreach(var node in kv.Value)
						{
							node.time += offset;
							nodelist.Add(node);
						}
					}
				}
				// Moves the parent's current point to the child's end point when that is later, in
				// the same way as Close.
				if(presentation.offsetTime > 0f)
				{
					var beginTime = presentation.begin + presentation.offsetTime;
					if(beginTime > parent.begin + parent.offsetTime)
					{
						parent.offsetTime = beginTime - parent.begin;
					}
				}
			}
			// The nodes now live only in the parent, so a second merge of this child adds nothing.
			presentation.nodes = null;
		}

		private void mergeToTrunk (Presentation presentation)
		{
			MergeChildren(presentation);

			if (presentation.nodes != null)
			{
				var queue = Instance.GetQueue();

				// The offset is measured against both pending and running nodes, so a new root
				// cannot start a node on a busy IID and channel until the conflicting node has
				// ended.
				var offset = calculateOffset(presentation, queue);

                foreach (var kv in presentation.nodes)
				{
					foreach(var node in kv.Value)
					{
						node.time += offset;
						this.pqueue.Add(node);
					}
				}
			}
			presentation.nodes = null;

			// With the root closed, the next Presentation opened becomes a new root.
			this.current = null;
		}

		/// <summary>
		/// Builds a new dictionary on each call that groups pending and running nodes by IID; the
		/// lists hold the same node objects.
		/// </summary>
		public Dictionary<IID, List<PresentationNode>> GetQueue()
		{
			var dict = new Dictionary<IID, List<PresentationNode>>();
			foreach(var node in this.pqueue)
			{
				List<PresentationNode> list;
				if(!dict.TryGetValue(node.iid, out list))
				{
					list = new List<PresentationNode>();
					dict.Add(node.iid, list);
				}
				list.Add(node);
			}
			foreach(var node in this.running)
			{
				List<PresentationNode> list;
				if(!dict.TryGetValue(node.iid, out list))
				{
					list = new List<PresentationNode>();
					dict.Add(node.iid, list);
				}
				list.Add(node);
			}
			return dict;
		}

		/// <summary>
		/// Latest absolute end over pending and running nodes that pass the filter; 0 when there
		/// are none.
		/// </summary>
		public float GetLastTime(System.Func<IID, PresentationChannel, bool> filter=null)
		{
			var time = 0f;
			foreach(var node in this.pqueue)
			{
				if(filter == null || filter(node.iid, node.channel))
				{
					time = BrisaTec.Util.XMath.Max(node.time + node.length, time);
				}
			}
			foreach(var node in this.running)
			{
				if(filter == null || filter(node.iid, node.channel))
				{
					time = BrisaTec.Util.XMath.Max(node.time + node.length, time);
				}
			}
			return time;
		}

		public bool IsBlocked(IID iid, PresentationChannel channel)
		{
			foreach (var node in this.pqueue)
			{
				// IID.Invalid matches any IID, and the channel only has to share a flag bit with
				// the node's channel.
				if ((iid == IID.Invalid || iid == node.iid) && (node.channel & channel) != 0)
				{
					return true;
				}
			}
			foreach (var node in this.running)
			{
				if ((iid == IID.Invalid || iid == node.iid) && (node.channel & channel) != 0)
				{
					return true;
				}
			}
			return false;
		}

		public void UpdateTimeToCurrent()
		{
			// Begin only moves forward, so roots opened afterwards start after everything
			// scheduled so far.
			this.begin = BrisaTec.Util.XMath.Max(this.begin, GetLastTime());
		}

		public void Update()
		{
			// Pops in CompareTo order while the earliest node is due, so several overdue nodes run
			// in one call in time and creation order.
			while(this.pqueue.Count > 0 && UnityEngine.Time.time >= this.pqueue.Min.time)
			{
				var node = this.pqueue.Pop();
				if(node.action != null)
				{
					node.action();
				}
				// Zero-length released nodes are finished as soon as their action has run; others
				// stay running so that IsBlocked, GetLastTime and later merges still see them.
				if(node.length > 0 || !node.released)
				{
					this.running.Add(node);
				}
			}
			// Iterates backwards so RemoveAt does not shift entries that have not been checked
			// yet.
			for(int i=this.running.Count-1; i>=0; i--)
			{
				if(this.running[i].time + this.running[i].length <= UnityEngine.Time.time && this.running[i].released)
				{
					this.running.RemoveAt(i);
				}
			}
		}

	}
}
