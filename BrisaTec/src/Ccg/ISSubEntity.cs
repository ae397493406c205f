/*
 * Interfaces for entities in a game state. ISEntity covers identity, card data, abilities, lane,
 * targeting and a read-only and writable value store. ISubSEntity adds two numbered
 * post-JSON-deserialize steps and cloning into a given SGame.
 */
using System;

namespace BrisaTec.Ccg {
public interface ISEntity {
    IID Iid { get; }
    string Desc { get; }
    int GetPlayerIdx(SGame sgame);
    int GetTeamIndex(SGame sgame);
    bool HasCard { get; }
    SCard SCard { get; }
    GUID CardGuid { get; }
    CardData CardData { get; }
    SAbilities Abilities { get; }
    int Lane { get; }
    ActionTarget.Type ActionTargetType { get; }
    ActionTarget BuildActionTarget();
    void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context);
    /// <summary>
    /// Takes the running checksum and returns a new one, so calls can be chained over many
    /// entities.
    /// </summary>
    uint Checksum(uint cur, ChecksumFlags checksumFlags);
    bool ImplementsValuesStore { get; }
    SValueStore ValueStoreImmutable { get; }
    SValueStore ValueStoreMutable { get; }
}

public interface ISubSEntity : ISEntity {
    bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer);
    bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer);
    ISubSEntity Clone(SGame sgame);
}
}
