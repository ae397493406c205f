/*
 * Static helpers that turn card data and cardback ids into rendered card visuals: textures, cost
 * gems, burn-state colors, cardback material properties and art materials. Texture loading goes
 * through the string LoadTexture overload, which swaps a failed load for Texture2D.blackTexture,
 * so the GUID, mask and cardback paths inherit that fallback once they reach it. Cardback setup
 * always reads the renderer's existing property block, lets WriteCardbackPropertyBlock fill in the
 * background and trim layers, then writes the block back. Burn and gem setup work on renderers the
 * caller passes in, and most of those renderers are optional.
 */
using BrisaTec.Util;
using System.IO;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Utility methods for dealing with cards and decks.
    /// </summary>
    class CardUtil
    {
        /// <summary>
        /// Cached backing field for clearTexture. It is built on first access and built again if
        /// Unity has destroyed it, because the equality check against null also catches destroyed
        /// objects.
        /// </summary>
        private static Texture2D _clearTexture;

        /// <summary>
        /// Loads a texture, returning empty black texture if it fails.
        /// </summary>
        public static Texture2D LoadTexture(string name, ArtTextureQuality textureQuality = ArtTextureQuality.Default)
        {
            // Any quality setting is passed straight to TextureManager, which resolves the name.
            Texture2D tex = TextureManager.GetOrCreateInstance().LoadTexture(name, textureQuality);
            if (tex == null)
            {
                XDebug.LogWarning("Unable to load art from [{0}]", name);
                // The shared black texture stands in for a failed load, so this overload returns a
                // usable texture rather than null, and callers such as WriteCardbackPropertyBlock
                // rely on that.
                tex = Texture2D.blackTexture;
            }
            return tex;
        }

        /// <summary>
        /// Loads a texture based on the art database.
        /// Framing.None is not a valid art, returns NULL.
        /// </summary>
        public static Texture2D LoadTexture(GUID framing, ArtTextureQuality textureQuality = ArtTextureQuality.Default)
        {
            // An invalid framing returns null quietly. A framing that is valid but has no filename
            // in ArtDatabase returns null and raises a verify warning.
            if (framing == GUID.Invalid)
            {
                return null;
            }
            string art = ArtDatabase.Instance.GetFilename(framing);
            if (!XDebug.VerifyWarn(!string.IsNullOrEmpty(art)))
            {
                return null;
            }
            // From here on the result is never null, because the string overload supplies the
            // black fallback.
            return LoadTexture(art, textureQuality);
        }

        /// <summary>
        /// Loads the (mesh) mask art for the given framing.
        /// Returns null if unable to load the mask or the framing is invalid.
        /// </summary>
        public static Texture2D LoadTextureMask(GUID framing)
        {
            // Unlike LoadTexture(GUID), an invalid framing here raises a verify warning instead of
            // returning quietly.
            if (!XDebug.VerifyWarn(framing != GUID.Invalid))
            {
                return null;
            }

            string art = ArtDatabase.Instance.GetFilename(framing);
            if (!XDebug.VerifyWarn(!string.IsNullOrEmpty(art)))
            {
                return null;
            }
            // The mask lives next to the framing's art under the same name plus "_mask". For
            // example, art "Cards/Foo" gives "Cards/Foo_mask". If that file fails to load, the
            // string overload returns the black texture rather than null.
            art += "_mask";

            // The mask version of the art should be the same texture settings as full res.
            return LoadTexture(art);
        }

        /// <summary>
        /// Loads the slug texture for the given assetPath. Returns null if the given path is null or if the slug texture
        /// does not exist
        /// </summary>
        /// <param name="assetPath"></param>
        /// <returns></returns>
        public static Texture2D LoadTextureSlug(string assetPath)
        {
            if (string.IsNullOrEmpty(assetPath))
            {
                return null;
            }

            // The slug sits in a GeneratedSlugs folder beside the source asset, named after the
            // file plus "_slug". For example, a path with directory Art/Cards and file name Foo
            // gives Art/Cards/GeneratedSlugs/Foo_slug. Path.Combine may insert backslashes, so
            // they are replaced with forward slashes to match asset bundle paths.
            string slugAssetPath = Path.Combine(FileSystem.GetDirectoryFromFilePath(assetPath), "GeneratedSlugs", Path.GetFileName(assetPath) + "_slug").Replace('\\', '/');

            // The texture is loaded straight from the asset bundles and not through
            // TextureManager, so a missing slug returns null with no black fallback.
            Texture2D slug = AssetBundleLoader.Instance.Load<Texture2D>(slugAssetPath);
            return slug;
        }

        /// <summary>
        /// Returns the slug texture and UV mods for the given card data. Returns null if slug asset not found.
        /// </summary>
        public static void GetSlugTexture(CardData cardData, float inverseAspectRatio, out Texture2D texture, out Vector2 offset, out Vector2 scale)
        {
            // cardData.slug is a GUID into ArtDatabase. The filename it resolves to is the source
            // art, and the generated slug path is derived from it.
            string texname         = ArtDatabase.Instance.GetFilename(cardData.slug);
            bool   isPower         = (cardData.type == CardType.Power);
            bool   isGeneratedSlug = false;
            texture = null;

            // Power cards never use a generated slug. They always go to the full-art branch below.
            if (!isPower)
            {
                texture = LoadTextureSlug(texname);
                if (texture != null)
                {
                    // A generated slug is used as it is, so it gets identity offset and scale in
                    // the else branch further down.
                    isGeneratedSlug = true;
                }
            }

            if (!isGeneratedSlug)
            {
                texture  = AssetBundleLoader.Instance.Load<Texture2D>(texname);
                // The art is cropped through ArtDatabase only when the texture loaded and the slug
                // GUID is valid. In every other case, including a null texture, offset and scale
                // fall back to zero and one so that every path assigns both out parameters.
                if (texture != null && cardData.slug.IsValid)
                {
                    ArtDatabase.Instance.GetMaterialOffsetScale(texture, cardData.slug, inverseAspectRatio, out offset, out scale);
                }
                else
                {
                    offset = Vector2.zero;
                    scale = Vector2.one;
                }
            }
            else
            {
                offset = Vector2.zero;
                scale = Vector2.one;
            }
        }

        /// <summary>
        /// Sets up the colored cost gems on the card
        /// </summary>
        public static void SetupColoredCostGems(CardData cardData, SAbilities abilities, SpriteRenderer manaCostSprite)
        {
            if (manaCostSprite == null)
            {
                return;
            }

            // The CastingCostNoGems effect flag suppresses gems even on a card with colored costs.
            // When the flag is set, or the card has no colored costs, the else branch hides the
            // sprite and removes clones left by earlier setups.
            CardEffectFlagSet cardEffectFlagSet = abilities.GetEffectFlags(cardData);
            if (!(cardEffectFlagSet & CardEffectFlag.CastingCostNoGems).HasAnyFlags && cardData.CostsColored)
            {
                MonoBehaviourUtil.SetGameObjectActive(manaCostSprite, true);

                // numCosts counts gems already placed across all mana types. It decides whether
                // the original sprite is reused (count 0) and how far each clone is shifted.
                int numCosts = 0;
                // Gems are laid out in mana type order, one per unit of cost. For example, a cost
                // of 2 in type 0 and 1 in type 3 gives the original sprite showing symbol 0, a
                // clone at 1×ManaSymbolOffset showing symbol 0, and a clone at 2×ManaSymbolOffset
                // showing symbol 3.
                for (int i = 0; i < ManaTypes.ManaTypeCount; ++i)
                {
                    for (int j = 0; j < cardData.GetCost(i); ++j)
                    {
                        SpriteRenderer spriteRenderer;
                        if (numCosts == 0)
                        {
                            spriteRenderer = manaCostSprite;
                            // In case this card's costs used to split, get rid of all clones
                            manaCostSprite.gameObject.DestroySiblings();
                        }
                        else
                        {
                            // Each clone is made from the original sprite's GameObject and
                            // parented beside it. That makes it a sibling, which is what lets the
                            // DestroySiblings calls remove it on the next setup.
                            spriteRenderer = GameObject.Instantiate(manaCostSprite.transform.gameObject).GetComponent<SpriteRenderer>();
                            spriteRenderer.transform.SetParent(manaCostSprite.transform.parent);
                            // Clones are ordered right after the original in the hierarchy,
                            // matching their horizontal offset.
                            spriteRenderer.transform.SetSiblingIndex(manaCostSprite.transform.GetSiblingIndex() + numCosts);
                            // Set to default position/rotation for layout purposes.
                            spriteRenderer.transform.localPosition = manaCostSprite.transform.localPosition + new Vector3(numCosts * GlobalSingleton<GameDatabase>.Instance.uiData.ManaSymbolOffset, 0, 0);
                            spriteRenderer.transform.localRotation = manaCostSprite.transform.localRotation;
                            spriteRenderer.transform.localScale = manaCostSprite.transform.localScale;
                        }
                        // manaSymbols is indexed by mana type, so it must have at least
                        // ManaTypeCount entries.
                        spriteRenderer.sprite = GlobalSingleton<GameDatabase>.Instance.uiData.manaSymbols[i];
                        numCosts++;
                    }
                }
            }
            else
            {
                manaCostSprite.gameObject.DestroySiblings();
                MonoBehaviourUtil.SetGameObjectActive(manaCostSprite, false);
            }
        }

        /// <summary>
        /// Setup the visual effect of whether card is burnable, burnt, or burned
        /// </summary>
        public static void SetupBurnColor(CardData carddata, SpriteRenderer cardStripe, SpriteRenderer burnButton, SpriteRenderer burnRing, MeshRenderer blank, TextMeshPro nameText, TextMeshPro clearManaText, bool isBurnable, BurnState burnState, bool isFullArt, bool isPhantom = false, bool hasStealthAndIdentityHidden = false)
        {
            // Only blank is required. Every other renderer and text argument may be null, and the
            // steps that use it are then skipped.
            if (!XDebug.Verify(blank != null))
            {
                return;
            }

            var uiData = GameDatabase.UiData;
            Color baseName   = uiData.DefaultCardNameColor;
            Color burntName  = uiData.BurntCardNameColor;
            Color phantom    = uiData.CardNameColorPhantom;
            Color burntPhant = uiData.CardNameColorPhantomBurnt;

            // Stripe choice checks Burned first, so a burned card shows the burnt stripe even if
            // it is also unburnable or hidden. The main branches below check unburnability first
            // instead.
            if (cardStripe != null)
            {
                if (burnState == BurnState.Burned)
                {
                    // carddata.burn is cast to an index here and in the other uiData arrays below.
                    // It must be in range for CardStripesBurnt, CardStripes, manaSymbols,
                    // CardBlankMaterials, BurnCircleBurnable and burnedGems.
                    cardStripe.sprite = uiData.CardStripesBurnt[(int)carddata.burn];
                }
                else if (!isBurnable || hasStealthAndIdentityHidden)
                {
                    cardStripe.sprite = uiData.CardStripeUnburnable;
                }
                else
                {
                    cardStripe.sprite = uiData.CardStripes[(int)carddata.burn];
                }
            }

            // Basic state
            if (burnButton != null)
            {
                // The burn button starts hidden. Only the final branch can turn it back on, when a
                // burnt gem sprite exists. The other branches change its sprite but leave it
                // inactive.
                MonoBehaviourUtil.SetGameObjectActive(burnButton, false);
            }

            // Unburnable cards and cards whose identity is hidden by stealth are handled the same
            // way. They take this branch whatever their burnState is.
            if (!isBurnable || hasStealthAndIdentityHidden)
            {
                // Wilds and events to not have a burn cost border
                if (carddata.type != CardType.Wild && carddata.type != CardType.Event)
                {
                    if (burnButton != null)
                    {
                        burnButton.sprite = uiData.UnburnableCardSymbol;
                    }


                    // Note: isFullArt shouldn't happen as we abort setting the burn color once we determine
                    // full art.  However, guarding here just for safety since there is a behavior change
                    // we need to place here.
                    if (!isFullArt)
                    {
                        // Unburnable cards that are not wilds or events use the Clear mana blank
                        // material, not one matching their burn type.
                        blank.sharedMaterial = uiData.CardBlankMaterials[(int)ManaType.Clear];
                    }

                    if (nameText != null)
                    {
                        nameText.color = (isPhantom) ? phantom : baseName;
                    }

                    if (clearManaText != null)
                    {
                        MonoBehaviourUtil.SetGameObjectActive(clearManaText, true);
                    }
                }
                else
                {
                    if (nameText != null)
                    {
                        // Wilds and events keep the base name color even when phantom, leave the
                        // blank material unchanged and hide the clear mana text.
                        nameText.color = baseName;
                    }

                    if (clearManaText != null)
                    {
                        MonoBehaviourUtil.SetGameObjectActive(clearManaText, false);
                    }
                }

                // Set for unburnable state
                if (burnRing != null)
                {
                    MonoBehaviourUtil.SetGameObjectActive(burnRing, true);
                    burnRing.sprite = uiData.BurnCircleUnburnable;
                    burnRing.color  = Color.white;
                }
            }
            else if (burnState == BurnState.Available)
            {
                if (burnButton != null)
                {
                    burnButton.sprite = uiData.manaSymbols[(int)carddata.burn];
                }

                // Note: isFullArt shouldn't happen as we abort setting the burn color once we determine
                // full art.  However, guarding here just for safety since there is a behavior change
                // we need to place here.
                if (!isFullArt)
                {
                    // The blank material matches the card's burn mana type.
                    blank.sharedMaterial = uiData.CardBlankMaterials[(int)carddata.burn];
                }

                if (nameText != null)
                {
                    nameText.color = (isPhantom) ? phantom : baseName;
                }

                if (clearManaText != null)
                {
                    MonoBehaviourUtil.SetGameObjectActive(clearManaText, true);
                }

                // Set for burnable state
                if (burnRing != null)
                {
                    MonoBehaviourUtil.SetGameObjectActive(burnRing, true);
                    burnRing.sprite = uiData.BurnCircleBurnable[(int)carddata.burn];
                    burnRing.color  = Color.white;
                }
            }
            else
            {
                // A null entry in burnedGems is allowed. It leaves the burn button hidden instead
                // of showing an empty sprite.
                Sprite burntGem = uiData.burnedGems[(int)carddata.burn];
                if (burnButton != null)
                {
                    if (burntGem != null)
                    {
                        MonoBehaviourUtil.SetGameObjectActive(burnButton, true);
                        burnButton.sprite = burntGem;
                    }
                    else
                    {
                        MonoBehaviourUtil.SetGameObjectActive(burnButton, false);
                    }
                }

                // Note: isFullArt shouldn't happen as we abort setting the burn color once we determine
                // full art.  However, guarding here just for safety since there is a behavior change
                // we need to place here.
                if (!isFullArt)
                {
                    // Burnt cards all share one material from the prefabs data, whatever their
                    // burn type.
                    blank.sharedMaterial = GameDatabase.Instance.prefabs.BurntCardMaterial;
                }

                if (nameText != null)
                {
                    nameText.color = (isPhantom) ? burntPhant : burntName;
                }

                if (clearManaText != null)
                {
                    MonoBehaviourUtil.SetGameObjectActive(clearManaText, true);
                }

                // Set for burned state
                if (burnRing != null)
                {
                    MonoBehaviourUtil.SetGameObjectActive(burnRing, true);
                    burnRing.sprite = uiData.BurnCircleBurnt;
                    burnRing.color  = Color.white;
                }
            }

        }

        /// <summary>
        /// Shader property ids are looked up once and cached, so the setup methods don't hash
        /// property name strings on every call.
        /// </summary>
        public static readonly int CardBackTexId = Shader.PropertyToID("_CardBackTex");
        public static readonly int CardBackColor0Id = Shader.PropertyToID("_CardBackColor0");
        public static readonly int CardBackTintTexId = Shader.PropertyToID("_CardBackTintTex");
        public static readonly int CardBackColor1Id = Shader.PropertyToID("_CardBackColor1");
        public static readonly int CardBackColor2Id = Shader.PropertyToID("_CardBackColor2");
        public static readonly int CardTrimTexId = Shader.PropertyToID("_CardTrimTex");
        public static readonly int CardTrimColor0Id = Shader.PropertyToID("_CardTrimColor0");
        public static readonly int CardTrimTintTexId = Shader.PropertyToID("_CardTrimTintTex");
        public static readonly int CardTrimColor1Id = Shader.PropertyToID("_CardTrimColor1");
        public static readonly int CardTrimColor2Id = Shader.PropertyToID("_CardTrimColor2");

        /// <summary>
        /// The background and trim layers are written independently with the same pattern. If a
        /// layer's GUID is invalid, only its main texture is set to the given default. If the GUID
        /// is valid but has no cardback entry, nothing is written for that layer.
        /// </summary>
        public static void WriteCardbackPropertyBlock(DeckCardback cardback,
                                                      MaterialPropertyBlock materialPropertyBlock,
                                                      Texture defaultBackground,
                                                      Texture defaultBackgroundTint,
                                                      Texture defaultTrim,
                                                      Texture defaultTrimTint)
        {
            if (cardback.CardbackBackground != GUID.Invalid)
            {
                var cardbackData = MTSingleton<WorldDatabase>.Instance.GetCardbacks().Get(cardback.CardbackBackground);
                if (XDebug.Verify(cardbackData != null))
                {
                    // The string LoadTexture is used, so a missing file shows black instead of
                    // leaving the property unset.
                    var bgTex = LoadTexture(cardbackData.File);
                    materialPropertyBlock.SetTexture(CardBackTexId, bgTex);
                    materialPropertyBlock.SetColor(CardBackColor0Id, XColor.FromRgba(cardbackData.TintColor0));
                    // The caller's default tint texture applies unless the cardback names its own
                    // tint file. The tint colors are written only when some tint texture is
                    // available, and a null default with no tint file leaves both tint colors
                    // untouched.
                    Texture secondTexture = defaultBackgroundTint;
                    if (!string.IsNullOrEmpty(cardbackData.TintFile))
                    {
                        secondTexture = LoadTexture(cardbackData.TintFile);
                    }
                    if (secondTexture != null)
                    {
                        materialPropertyBlock.SetTexture(CardBackTintTexId, secondTexture);
                        materialPropertyBlock.SetColor(CardBackColor1Id, XColor.FromRgba(cardbackData.TintColor1));
                        materialPropertyBlock.SetColor(CardBackColor2Id, XColor.FromRgba(cardbackData.TintColor2));

                    }
                }
            }
            else
            {
                materialPropertyBlock.SetTexture(CardBackTexId, defaultBackground);
            }

            // The trim layer mirrors the background layer, using the trim property ids and the
            // caller's trim defaults.
            if (cardback.CardbackTrim != GUID.Invalid)
            {
                var cardbackData = MTSingleton<WorldDatabase>.Instance.GetCardbacks().Get(cardback.CardbackTrim);
                if (XDebug.Verify(cardbackData != null))
                {
                    var bgTex = LoadTexture(cardbackData.File);
                    materialPropertyBlock.SetTexture(CardTrimTexId, bgTex);
                    materialPropertyBlock.SetColor(CardTrimColor0Id, XColor.FromRgba(cardbackData.TintColor0));
                    Texture secondTexture = defaultTrimTint;
                    if (!string.IsNullOrEmpty(cardbackData.TintFile))
                    {
                        secondTexture = LoadTexture(cardbackData.TintFile);
                    }
                    if (secondTexture != null)
                    {
                        materialPropertyBlock.SetTexture(CardTrimTintTexId, secondTexture);
                        materialPropertyBlock.SetColor(CardTrimColor1Id, XColor.FromRgba(cardbackData.TintColor1));
                        materialPropertyBlock.SetColor(CardTrimColor2Id, XColor.FromRgba(cardbackData.TintColor2));
                    }
                }
            }
            else
            {
                materialPropertyBlock.SetTexture(CardTrimTexId, defaultTrim);
            }
        }

        /// <summary>
        /// Internal help method to setup a cardback, used for both the local player's decks as well as opponents
        /// </summary>
        /// <param name="cardback">The id of the cardback (starting cardbacks are negative)</param>
        /// <param name="renderer">The renderer whose material will be modified</param>
        public static void SetupCardback(DeckCardback cardback, Renderer renderer)
        {
            // The defaults come from the shared material, so an invalid background or trim GUID
            // restores the material's own textures instead of leaving a value from an earlier
            // cardback.
            var defaultBackground = renderer.sharedMaterial.GetTexture(CardBackTexId);
            var defaultBackgroundTint = renderer.sharedMaterial.GetTexture(CardBackTintTexId);
            var defaultTrim = renderer.sharedMaterial.GetTexture(CardTrimTexId);
            var defaultTrimTint = renderer.sharedMaterial.GetTexture(CardTrimTintTexId);

            var materialPropertyBlock = TempObject.MaterialPropertyBlock;
            // GetPropertyBlock replaces the block's contents with the renderer's current
            // overrides. Properties this method doesn't touch therefore survive the
            // SetPropertyBlock write below.
            renderer.GetPropertyBlock(materialPropertyBlock);
            WriteCardbackPropertyBlock(cardback, materialPropertyBlock, defaultBackground, defaultBackgroundTint, defaultTrim, defaultTrimTint);
            renderer.SetPropertyBlock(materialPropertyBlock);
        }

        /// <summary>
        /// Lazily created 2×2 ARGB32 texture with every pixel fully transparent and no mipmaps. It
        /// serves as the trim default in SetupCardbackRewardDisplay.
        /// </summary>
        public static Texture2D clearTexture
        {
            get
            {
                if (_clearTexture == null)
                {
                    _clearTexture = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                    _clearTexture.SetPixel(0, 0, Color.clear);
                    _clearTexture.SetPixel(1, 0, Color.clear);
                    _clearTexture.SetPixel(0, 1, Color.clear);
                    _clearTexture.SetPixel(1, 1, Color.clear);
                    // Apply uploads the SetPixel changes to the GPU. Without it the transparent
                    // pixels would not take effect.
                    _clearTexture.Apply();
                }

                return _clearTexture;
            }
        }

        public static void SetupCardbackRewardDisplay(DeckCardback cardback, Renderer renderer)
        {
            // Unlike SetupCardback, the reward display uses a black background and a transparent
            // trim as defaults. For example, a reward with only a trim GUID shows that trim over
            // black, and one with only a background shows no trim.
            var defaultBackground = Texture2D.blackTexture;
            var defaultBackgroundTint = renderer.sharedMaterial.GetTexture(CardBackTintTexId);
            var defaultTrim = clearTexture;
            var defaultTrimTint = renderer.sharedMaterial.GetTexture(CardTrimTintTexId);

            var materialPropertyBlock = TempObject.MaterialPropertyBlock;
            renderer.GetPropertyBlock(materialPropertyBlock);
            WriteCardbackPropertyBlock(cardback, materialPropertyBlock, defaultBackground, defaultBackgroundTint, defaultTrim, defaultTrimTint);
            renderer.SetPropertyBlock(materialPropertyBlock);
        }

        /// <summary>
        /// Setup the cardback with the requested cardback
        /// </summary>
        /// <param name="cardback">The id of the cardback (starting cardbacks are negative)</param>
        /// <param name="renderer">A renderer with multiple materials, of which the material index is the cardback</param>
        /// <param name="materialIndex">The index of the material to modify</param>
        public static void SetupCardback(DeckCardback cardback, Renderer renderer, int materialIndex)
        {
            // materialIndex must be a valid index into sharedMaterials. The defaults are read from
            // that one material so an invalid GUID restores its own textures.
            var defaultBackground          = renderer.sharedMaterials[materialIndex].GetTexture(CardBackTexId);
            var defaultBackgroundTint      = renderer.sharedMaterials[materialIndex].GetTexture(CardBackTintTexId);
            var defaultTrim                = renderer.sharedMaterials[materialIndex].GetTexture(CardTrimTexId);
            var defaultTrimTint            = renderer.sharedMaterials[materialIndex].GetTexture(CardTrimTintTexId);

            var materialPropertyBlock = TempObject.MaterialPropertyBlock;
            // The per-index overloads read and write only that material slot's property block, so
            // the renderer's other materials are left unchanged.
            renderer.GetPropertyBlock(materialPropertyBlock, materialIndex);
            WriteCardbackPropertyBlock(cardback, materialPropertyBlock, defaultBackground, defaultBackgroundTint, defaultTrim, defaultTrimTint);
            renderer.SetPropertyBlock(materialPropertyBlock, materialIndex);
        }

        /// <summary>
        /// Return the proper material for card art
        /// </summary>
        public static Material GetMeshArtMaterial(bool grayedOut, bool transparent)
        {
            // Returns null before the game database exists, so callers must handle a null
            // material.
            if (!GameDatabase.IsInstantiated)
            {
                return null;
            }

            // The two flags pick one of four uiData materials. If the chosen one is missing, the
            // verify reports it and the method returns null without falling back to another
            // variant.
            if (grayedOut)
            {
                if (transparent)
                {
                    if (XDebug.Verify(GameDatabase.Instance.uiData.ArtMaterialGrayTransparent != null))
                    {
                        return GameDatabase.Instance.uiData.ArtMaterialGrayTransparent;
                    }
                }
                else if (XDebug.Verify(GameDatabase.Instance.uiData.ArtMaterialGray != null))
                {
                    return GameDatabase.Instance.uiData.ArtMaterialGray;
                }
            }
            else
            {
                if (transparent)
                {
                    if (XDebug.Verify(GameDatabase.Instance.uiData.ArtMaterialTransparent != null))
                    {
                        return GameDatabase.Instance.uiData.ArtMaterialTransparent;
                    }
                }
                else if (XDebug.Verify(GameDatabase.Instance.uiData.ArtMaterial != null))
                {
                    return GameDatabase.Instance.uiData.ArtMaterial;
                }
            }

            return null;
        }

        /// <summary>
        /// Setup the art for a mesh
        /// </summary>
        public static void SetupMeshArt(MeshRenderer mesh, string textureName, bool grayedOut, bool transparent, ArtTextureQuality textureQuality, float inverseAspectRatio = 1, string debugSource = "")
        {
            // The string LoadTexture already supplies the black fallback and logs the name.
            // debugSource only labels the extra warning here.
            var arttex = LoadTexture(textureName, textureQuality);
            if (arttex == null)
            {
                XDebug.LogWarning("Unable to load art for card: {0}", debugSource);
            }
            // Assigning through mesh.material gives this renderer its own material, so the offset
            // and scale written next apply only to this mesh.
            mesh.material = GetMeshArtMaterial(grayedOut, transparent);
            // GUID.Invalid is passed as the framing, so ArtDatabase gets no framing entry for this
            // art, and inverseAspectRatio drives the offset and scale.
            ArtDatabase.Instance.SetMaterialTextureOffsetScale(mesh.material, arttex, GUID.Invalid, inverseAspectRatio);
        }

        /// <summary>
        /// Writes the offset and scale into a material instance the caller owns, using the given
        /// framing. Unlike the other overload, it neither loads the texture nor chooses the
        /// material.
        /// </summary>
        public static void SetupMeshArt(Material materialInstance, GUID framing, Texture2D arttex, float inverseAspectRatio = 1, string debugSource = "")
        {
                ArtDatabase.Instance.SetMaterialTextureOffsetScale(materialInstance, arttex, framing, inverseAspectRatio);
        }
    }
}
