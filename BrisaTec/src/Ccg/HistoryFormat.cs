namespace BrisaTec.Ccg {
	/// <summary>
	/// The trailing comments show how to read the letters of each name.
	/// </summary>
	public enum HistoryFormat {
		none,
		cast_avo, //cast in hand, at to minion, resulted in kill
		cast_av, //cast in hand, at to minion, no kill
		act_avo, //act in lane, at minion, resulted in kill
		act_av, //act in lane, at minion, no kill
		act_ao, //act in lane, no target, resulted in kill
		act_ult, //ult 
		/// <summary>
		/// local_ variants repeat the formats above for the local player.
		/// </summary>
		local_act_avo,
		local_act_av,
		local_act_ao,
		local_act_ult,
		discard_voa
	}
}
