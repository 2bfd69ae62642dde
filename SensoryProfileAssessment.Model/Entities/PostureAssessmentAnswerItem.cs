/*
 * One answer row for a posture dimension. It holds a raw score, an optional duration for timed
 * items and boolean compensation flags. A single class carries every flag group, and the PE, SF
 * and BR prefixes match the dimension-code prefixes used by the posture templates. All flags
 * default to false, so an unset flag cannot be told apart from one observed as absent.
 */
namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 感觉处理对身体姿势功能评估-单项作答。
    /// 包含原始得分、计时秒数以及各维度观察到的代偿标识。
    /// </summary>
    public class PostureAssessmentAnswerItem
    {
        /// <summary>
        /// 维度编码
        /// </summary>
        public string DimensionCode { get; set; }

        /// <summary>
        /// 原始得分
        /// </summary>
        public int RawScore { get; set; }

        /// <summary>
        /// 计时秒数，非计时项为空
        /// </summary>
        public decimal? DurationSeconds { get; set; }

        /// <summary>
        /// Three general flags with no dimension prefix. Breath holding also appears separately in
        /// the PE, SF and BR groups, and setting one of these properties does not set the others.
        /// </summary>
        public bool HoldBreathFlag { get; set; }
        public bool JointLockFlag { get; set; }
        public bool TremorFlag { get; set; }

        /// <summary>
        /// PE group, sub-grouped by L1, L2 and L3 in the property names.
        /// </summary>
        public bool PE_L1_Tremor { get; set; }
        public bool PE_L1_SmallSwing { get; set; }
        public bool PE_L2_ShrugNeckRetraction { get; set; }
        public bool PE_L2_DistalOverexertion { get; set; }
        public bool PE_L2_MidlineTwist { get; set; }
        public bool PE_L3_BreathHolding { get; set; }
        public bool PE_L3_FacialColorAbnormal { get; set; }
        public bool PE_L3_SevereBreathHolding { get; set; }

        /// <summary>
        /// SF group flags.
        /// </summary>
        public bool SF_BreathHolding { get; set; }
        public bool SF_ProlongedBreathHolding { get; set; }
        public bool SF_NeckExtension { get; set; }
        public bool SF_SevereShoulderElevation { get; set; }
        public bool SF_SevereTremor { get; set; }
        public bool SF_PelvisLiftOrCurlInsufficient { get; set; }

        /// <summary>
        /// BR group, sub-grouped by A, B, C, D and R in the property names.
        /// </summary>
        public bool BR_A_BreathHolding { get; set; }
        public bool BR_A_KneeHyperextension { get; set; }
        public bool BR_A_PelvisTilt { get; set; }
        public bool BR_B_ArmMovement { get; set; }
        public bool BR_B_FootRotation { get; set; }
        public bool BR_C_HeadShake { get; set; }
        public bool BR_C_FacialTension { get; set; }
        public bool BR_D_VisualDependence { get; set; }
        public bool BR_D_UpperLimbCompensation { get; set; }
        public bool BR_D_TrunkRigidity { get; set; }
        public bool BR_D_SpatialJudgmentPoor { get; set; }
        public bool BR_R_TactileDefense { get; set; }
        public bool BR_R_ProtectiveExtensionAbsent { get; set; }
        public bool BR_R_VisualFixation { get; set; }
        public bool BR_R_AssociatedReaction { get; set; }
    }
}
