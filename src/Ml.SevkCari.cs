/*
 * Checks and prices dispatch notes and return slips, writes their stock and customer account
 * effects, guards account movements and prices accepted milk. SevkOnce runs before a dispatch note
 * is saved: it validates each line through SevkSatir, fills the header totals, due date and
 * warnings, and hands the old lot list to SevkSonra under the key "sevk:" plus the record id.
 * SevkSonra runs after save: it rewrites the computed line fields, refreshes every old and new lot
 * with MamulYenile, then rebuilds the account movements through SevkCari. CariOnce and CariSilOnce
 * protect movements that were generated from a source document, while TarifeBul, SutFiyati,
 * LimitDisi and TankLotNo serve milk acceptance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CY.Veri;
using CY.Arayuz;
using CY.Belge;

namespace MandiraLot
{
    public static partial class Ml
    {
        // =====================  İRSALİYE: önce (doğrulama + hesaplama)  =====================
        // Kalemler SevkSatir ile hesaplanır; lot durumu, SKT, olgunlaşma, stok, iade ve iskonto
        // denetlenir; başlık toplamları, risk limiti ve vade işlenir.
        public static Kayit SevkOnce(Kayit s, Kayit eski, Uygulama app, List<Kayit> kalemler)
        {
            // On an edit, the lots the saved note already used are passed on so SevkSonra can
            // refresh lots that were dropped from the note.
            if(eski != null) // düzenlemede eski lotları belleğe al; kalemler verilmemişse kayıtlı kalemleri kullan
            { string bk = "sevk:" + eski.Id.ToString(Inv); var bm = new SevkBellek(); bm.Lot = app.Db.KolonTam("SELECT DISTINCT `mamul_lot_id` FROM `sevkiyat_kalem` WHERE `sevkiyat_id` = ?", eski.Id);
              Bellek<SevkBellek>(bk, bm);
              if(kalemler == null) kalemler = app.Db.Satirlar("SELECT * FROM `sevkiyat_kalem` WHERE `sevkiyat_id` = ?", eski.Id); }
            if(kalemler == null) kalemler = new List<Kayit>();
            // An empty or missing document type counts as a sale.
            string belgeTuru = s.Metin("belge_turu") is { Length: > 0 } bt ? bt : "satis";
            Kayit musteri = Satir(app, "musteri", s["musteri_id"]);
            if(belgeTuru == "satis" || belgeTuru == "iade")
                if(musteri == null) throw new Hata("Satış ve iade belgesinde müşteri seçilmelidir.");
            // The day string from Gun is what the expiry and ripening checks below compare against
            // ordinally.
            string tarih = s.Metin("tarih") is { Length: > 0 } tz ? tz : Bugun(), gun = Gun(tarih);
            // Holds what the saved version of this note already took from each lot, only when it
            // was a stock-reducing type. It is added back to the lot's remaining count so an edit
            // does not count its own quantities twice.
            var eskiLot = new Dictionary<long, long>(); // stoktan düşülmüş sayılacak kendi miktarları (satis & numune & imha)
            if(eski != null && (eski.Metin("belge_turu") == "satis" || eski.Metin("belge_turu") == "numune" || eski.Metin("belge_turu") == "imha"))
                foreach(var k in app.Db.Satirlar("SELECT `mamul_lot_id`, `adet` FROM `sevkiyat_kalem` WHERE `sevkiyat_id` = ?", eski.Id))
                    eskiLot[k.Tam("mamul_lot_id")] = eskiLot.GetValueOrDefault(k.Tam("mamul_lot_id")) + k.Tam("adet");
            decimal maxIsk = app.SektorAyarOndalik("plasiyer_max_iskonto", 5m);
            bool plasiyer = Rol(app) == "plasiyer";
            decimal ara = 0, net = 0, kdv = 0;
            var uyarilar = new List<string>();
            // Keys are the lot id for stock demand and "iade" plus the lot id for returns, so both
            // running totals share one dictionary without colliding.
            var talep = new Dictionary<string, long>(StringComparer.Ordinal); // aynı lottan birden çok satırın toplamı için
            var belgedekiLotlar = kalemler.Select(k => k.Tam("mamul_lot_id")).ToList();
            for(int sira = 0; sira < kalemler.Count; sira++)
            {
                // The one-based line label prefixes every error so the user can find the bad row.
                var k = kalemler[sira]; string satir = (sira + 1).ToString(Inv) + ". satır";
                var h = SevkSatir(app, k, belgeTuru);
                var lot = h.Lot ?? throw new Hata(satir + ": mamul lot seçin.");
                if(h.Adet <= 0) throw new Hata(satir + ": adet sıfırdan büyük olmalı.");
                long lotId = lot.Id; string lotNo = lot.Metin("lot_no");
                if(belgeTuru == "satis" || belgeTuru == "numune")
                {
                    // Only lots for sale or already used up may be sold or sampled; "tukendi" is
                    // allowed because an edit may re-take the same stock.
                    if(lot.Metin("durum") is not ("satista" or "tukendi"))
                        throw new Hata(satir + ": " + lotNo + " lotu \"" + MamulDurum.GetValueOrDefault(lot.Metin("durum"), lot.Metin("durum")) + "\" durumunda; satılamaz ve sevk edilemez.");
                    if(!lot["skt"].Bos() && string.CompareOrdinal(lot.Metin("skt"), gun) < 0) // SKT geçmişse satılamaz
                        throw new Hata(satir + ": " + lotNo + " lotunun SKT/TETT'si geçmiş (" + lot["skt"].TarihBicim() + "); satılamaz.");
                    var parti = Satir(app, "uretim_partisi", lot["parti_id"]);
                    // An unfinished minimum ripening period blocks raw-milk cheese outright; other
                    // products pass only for an admin.
                    if(parti != null && !parti["min_bitis"].Bos() && string.CompareOrdinal(parti.Metin("min_bitis"), gun) > 0)
                    {
                        if(h.Urun is Kayit pu && !pu["cig_sutten"].Bos()) throw new Hata(satir + ": çiğ sütten peynir " + CigSutGun.ToString(Inv) + " günlük olgunlaşma dolmadan sevk edilemez (" + parti["min_bitis"].TarihBicim() + ").");
                        if(!app.Kimlik.Yonetici) throw new Hata(satir + ": " + lotNo + " minimum olgunlaşma süresini doldurmadı; sevki yalnız yönetici yapabilir.");
                    }
                    if(belgeTuru == "satis" && musteri != null && musteri.Ondalik("min_raf_omru") > 0)
                    {
                        decimal? raf = RafOmruYuzde(app, lot, gun);
                        // A shelf-life shortfall only warns. For example, 40% remaining against a
                        // 50% requirement adds a warning and the save continues.
                        if(raf is decimal rf && rf < musteri.Ondalik("min_raf_omru")) uyarilar.Add(lotNo + ": kalan raf ömrü %" + L(raf, 1) + ", müşteri şartı en az %" + L(musteri["min_raf_omru"], 1) + ".");
                    }
                    // Looks for another lot of the same product, still for sale with stock, whose
                    // expiry is earlier than this lot's.
                    var geri = app.Db.Satir("SELECT `id`, `lot_no`, `skt` FROM `mamul_lot` WHERE `urun_id` = ? AND `durum` = 'satista' AND `kalan_adet` > 0 AND `skt` < ? AND `id` <> ? ORDER BY `skt` ASC LIMIT 1", lot.Tam("urun_id"), lot.Metin("skt"), lotId);
                    // If that earlier lot is already on this note, no FEFO warning is raised.
                    if(geri != null && !belgedekiLotlar.Contains(geri.Id)) uyarilar.Add("FEFO: " + lotNo + " yerine SKT'si daha yakın " + geri.Metin("lot_no") + " (" + geri["skt"].TarihBicim() + ") önce çıkmalıydı.");
                }
                if(belgeTuru == "satis" || belgeTuru == "numune" || belgeTuru == "imha")
                {
                    // Demand is summed per lot across lines. With lines of 5 and 7 from one lot,
                    // 10 remaining and 3 taken by the saved note, the available count is 13, and
                    // the running total of 12 passes.
                    string lotKey = lotId.ToString(Inv); talep[lotKey] = talep.GetValueOrDefault(lotKey) + h.Adet;
                    // For a new note, or an old note of another type, nothing is added back.
                    long mevcut = lot.Tam("kalan_adet") + eskiLot.GetValueOrDefault(lotId);
                    if(talep[lotKey] > mevcut) throw new Hata(satir + ": " + lotNo + " lotunda " + mevcut.ToString(Inv) + " adet var; " + talep[lotKey].ToString(Inv) + " adet istendi.");
                }
                if(belgeTuru == "iade")
                {
                    if(k["iade_nedeni"].Bos() || k["iade_karari"].Bos()) throw new Hata(satir + ": iade nedeni ve iade kararı seçilmelidir.");
                    // Here musteri cannot be null, because a return without a customer already
                    // threw above.
                    long satilan = app.Db.DegerTam("SELECT COALESCE(SUM(k.`adet`),0) FROM `sevkiyat_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id` WHERE k.`mamul_lot_id` = ? AND s.`musteri_id` = ? AND s.`belge_turu` = 'satis'", lotId, musteri.Id);
                    // The saved version of this return is left out, so editing it does not count
                    // its own quantities against itself.
                    long iadeAlinan = app.Db.DegerTam("SELECT COALESCE(SUM(k.`adet`),0) FROM `sevkiyat_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id` WHERE k.`mamul_lot_id` = ? AND s.`musteri_id` = ? AND s.`belge_turu` = 'iade'" + (eski == null ? "" : " AND s.`id` <> " + eski.Id.ToString(Inv)), lotId, musteri.Id);
                    string talepKey = "iade" + lotId.ToString(Inv); talep[talepKey] = talep.GetValueOrDefault(talepKey) + h.Adet;
                    // Returns are capped at sold minus already returned. With 20 sold and 5
                    // returned, this note's lines for that lot may total at most 15.
                    if(talep[talepKey] > satilan - iadeAlinan)
                        throw new Hata(satir + ": " + lotNo + " lotundan bu müşteriye " + satilan.ToString(Inv) + " adet satıldı, " + iadeAlinan.ToString(Inv) + " adet iade alındı; fazla iade girilemez.");
                }
                // The discount cap applies only to the sales-rep role; other roles may exceed it.
                if(plasiyer && h.Iskonto > maxIsk) throw new Hata(satir + ": plasiyer en fazla %" + L(maxIsk, 1) + " iskonto verebilir.");
                ara += h.Ara; net += h.Net; kdv += h.Kdv;
            }
            // The discount total is the gross minus net difference. For example, 1000 gross and
            // 950 net give 50.
            s["ara_toplam"] = Yuvarla(ara, 2); s["iskonto_toplam"] = Yuvarla(ara - net, 2); s["kdv_toplam"] = Yuvarla(kdv, 2);
            decimal toplam = Yuvarla(net + kdv, 2); s["genel_toplam"] = toplam;
            string odeme = s.MetinVeyaNull("odeme_sekli") ?? "acik_hesap";
            // The risk limit is checked only for open-account sales to a customer with a positive
            // limit; a zero limit means no check.
            if(belgeTuru == "satis" && odeme == "acik_hesap" && musteri != null && musteri.Ondalik("risk_limiti") > 0)
            {
                // The balance query is given the old note's id, presumably to keep this note's
                // previous amount out of the balance.
                decimal bakiye = MusteriBakiye(app, musteri.Id, eski?.Id), limit = musteri.Ondalik("risk_limiti");
                if(bakiye + toplam > limit)
                {
                    // A non-admin is stopped; an admin passes, and the save carries a warning
                    // instead.
                    if(!app.Kimlik.Yonetici) throw new Hata("Risk limiti aşılıyor: bakiye " + Tr.ParaBicim(bakiye, "₺") + " + bu satış " + Tr.ParaBicim(toplam, "₺") + " > limit " + Tr.ParaBicim(musteri["risk_limiti"], "₺") + ". Açık hesap satışı yönetici onaylamalı (ya da peşin satış yapın).");
                    uyarilar.Add("Risk limiti aşıldı; yönetici onayıyla kaydedildi.");
                }
            }
            // Only open-account sales get a due date. For example, a date of 10 days after a day
            // of the 1st gives the 11th.
            s["vade_tarihi"] = belgeTuru == "satis" && musteri != null && odeme == "acik_hesap" ? TarihEkle(gun, (int)musteri.Tam("vade_gun")) : null;
            // Warnings are joined with newlines; with none, the field is cleared rather than left
            // as an empty string.
            s["uyarilar"] = uyarilar.Count > 0 ? string.Join("\n", uyarilar) : null;
            return s;
        }

        // Kalemlerle birlikte işlem sonrası: eski + yeni lotların durumu ve stoğu + otomatik cari hareket
        public static void SevkSonra(Kayit s, Kayit eski, Uygulama app)
        {
            long sid = s.Id;
            // A new note has no old lots, so only the current lines are refreshed.
            var lotlar = eski == null ? new List<long>() : new List<long>(Bellek<SevkBellek>("sevk:" + sid.ToString(Inv), null).Lot);
            foreach(var k in app.Db.Satirlar("SELECT * FROM `sevkiyat_kalem` WHERE `sevkiyat_id` = ?", sid))
            {
                // Each line is recomputed with the saved document type, so the stored weight,
                // unit, price, VAT rate and amount match what SevkOnce validated.
                var h = SevkSatir(app, k, s.Metin("belge_turu"));
                app.Db.Guncelle("sevkiyat_kalem", new Kayit { ["kg"] = h.Kg, ["satis_birimi"] = h.Birim, ["birim_fiyat"] = h.Fiyat, ["kdv_orani"] = h.KdvOrani, ["tutar"] = h.Net }, k.Id);
                lotlar.Add(k.Tam("mamul_lot_id"));
            }
            // Zero ids are skipped, and duplicates from old and new lists are refreshed once.
            foreach(long lid in lotlar.Where(x => x != 0).Distinct()) MamulYenile(app, lid);
            // The note is read back from the database, so SevkCari sees the totals SevkOnce wrote.
            SevkCari(app, Satir(app, "sevkiyat", sid));
        }

        // İrsaliyenin cari etkisi: satış → müşteri borcu (+ peşin ödemede aynı günde tahsilat);
        // iade → müşteri alacağı. Önce ilgili hareketler silinip yeniden üretilir.
        public static void SevkCari(Uygulama app, Kayit s)
        {
            // Nothing to rebuild when the note cannot be found.
            if(s == null) return;
            // Deleting first makes repeated saves idempotent. A note changed away from sale or
            // return loses its old movements even though the return below writes nothing new.
            app.Db.Sorgu("DELETE FROM `cari_hareket` WHERE `sevkiyat_id` = ?", s.Id);
            decimal tutar = s.Ondalik("genel_toplam");
            // Each generated movement shares date, party, customer, source note, sales rep and the
            // grand total.
            Kayit Ortak() => new Kayit { ["tarih"] = Gun(s["tarih"]), ["taraf"] = "musteri", ["musteri_id"] = s.Tam("musteri_id"), ["sevkiyat_id"] = s.Id, ["plasiyer"] = s["plasiyer"].Bos() ? null : s["plasiyer"], ["tutar"] = tutar };
            // No movement is written for zero totals, missing customers, or sample and disposal
            // notes.
            if(tutar <= 0 || s["musteri_id"].Bos() || s.Metin("belge_turu") != "satis" && s.Metin("belge_turu") != "iade") return;
            if(s.Metin("belge_turu") == "satis")
            {
                var satis = Ortak(); satis["tur"] = "satis"; satis["aciklama"] = "Satış irsaliyesi " + s.Metin("belge_no");
                CariSistem(app, satis, null, null, SessizDenetimsiz);
                // Open account and unknown payment types map to null, so they create only the debt
                // and no same-day collection.
                string yontem = s.Metin("odeme_sekli") switch { "nakit" => "nakit", "kart" => "kredi_karti", "havale" => "havale_eft", _ => null };
                if(yontem != null)
                {
                    var tah = Ortak(); tah["tur"] = "tahsilat"; tah["odeme_yontemi"] = yontem; tah["aciklama"] = "Peşin tahsilat " + s.Metin("belge_no");
                    // A cash, card or transfer sale gets a matching collection on the same day,
                    // which offsets the sale debt.
                    CariSistem(app, tah, null, null, SessizDenetimsiz);
                }
            }
            else
            {
                var iade = Ortak(); iade["tur"] = "iade"; iade["aciklama"] = "İade irsaliyesi " + s.Metin("belge_no");
                CariSistem(app, iade, null, null, SessizDenetimsiz);
            }
        }

        // İrsaliye silinirken: etkilediği lotları al, cari hareketlerini ve kalemlerini sil, lotları yenile
        public static void SevkSilOnce(Kayit s, Uygulama app)
        {
            // Lots are read before the lines are deleted, since afterwards this query would find
            // nothing.
            long sid = s.Id; var lotlar = app.Db.KolonTam("SELECT DISTINCT `mamul_lot_id` FROM `sevkiyat_kalem` WHERE `sevkiyat_id` = ?", sid);
            app.Db.Sorgu("DELETE FROM `cari_hareket` WHERE `sevkiyat_id` = ?", sid);
            app.Db.Sorgu("DELETE FROM `sevkiyat_kalem` WHERE `sevkiyat_id` = ?", sid);
            // Refreshing after the lines are gone recomputes each lot without this note's
            // quantities.
            foreach(long lid in lotlar) MamulYenile(app, lid); // satis'ten düşürülen stoğu geri ver
        }

        // ========================= CARİ HAREKET: önce/sonra =========================
        public static Kayit CariOnce(Kayit h, Kayit eski, Uygulama app)
        {
            string tur = h.Metin("tur");
            // The movement type must be one of the known types, whose tuple gives its label,
            // required party and whether it is a debit or credit.
            if(!CariTurler.TryGetValue(tur, out var cur)) throw new Hata("Geçersiz hareket türü.");
            var (etiket, zorunlu, yon) = cur;
            // Unless SistemKaydi reports a system-written record, a new entry cannot link itself
            // to a note or settlement.
            if(eski == null) { if(!SistemKaydi(null)) { h["sevkiyat_id"] = null; h["hakedis_id"] = null; } } // kaynak belgenin yetkisiyle yazılan kayıt; insan girişi her zaman işaretsiz
            if(eski != null && (!eski["sevkiyat_id"].Bos() || !eski["hakedis_id"].Bos()))
            {
                // Generated movements may still change fields outside this list, such as the
                // description; type, amount, parties and date must match within 0.001.
                foreach(string k in new[] { "tur", "tutar", "musteri_id", "uretici_id", "tarih" })
                    if(Farkli(eski[k], h[k], 0.001m)) throw new Hata("Bu hareket " + (!eski["sevkiyat_id"].Bos() ? "irsaliyeden" : "hakedişten") + " otomatik oluştu; tutarı ve tarafı değiştirilemez (kaynak belgeyi düzeltin).");
            }
            // An unknown party falls back to producer when the type requires it, otherwise to
            // customer.
            string taraf = h.Metin("taraf") is "musteri" or "uretici" ? h.Metin("taraf") : zorunlu == "uretici" ? "uretici" : "musteri";
            if(zorunlu != "her" && zorunlu != taraf) throw new Hata("\"" + etiket + "\" hareketi yalnız " + (zorunlu == "uretici" ? "üretici" : "müşteri") + " carisinde kullanılır.");
            h["taraf"] = taraf;
            // The opposite party's id is cleared, so a movement is always tied to exactly one
            // side.
            if(taraf == "musteri") { h["uretici_id"] = null; if(h["musteri_id"].Bos()) throw new Hata("Müşteri seçin."); }
            else
            {
                h["musteri_id"] = null; if(h["uretici_id"].Bos()) throw new Hata("Üretici seçin.");
                if(Rol(app) == "plasiyer") throw new Hata("Plasiyer üretici carisine hareket giremez.");
            }
            // An amount is derived only when none was given. For example, quantity 100 times unit
            // price 12.5 gives 1250.
            if(h.Ondalik("tutar") <= 0 && h.Ondalik("miktar") > 0 && h.Ondalik("birim_fiyat") > 0) h["tutar"] = Yuvarla(h.Ondalik("miktar") * h.Ondalik("birim_fiyat"), 2);
            decimal t = Yuvarla(h.Ondalik("tutar"), 2);
            // The rounded amount goes to exactly one column, chosen by the type's direction; the
            // other becomes zero.
            h["borc"] = yon == "borc" ? t : 0;
            h["alacak"] = yon == "alacak" ? t : 0;
            return h;
        }
        public static void CariSilOnce(Kayit h, Uygulama app)
        {
            // Only movements with no source note or settlement can be deleted here.
            if(!h["sevkiyat_id"].Bos() || !h["hakedis_id"].Bos()) throw new Hata("İrsaliye ya da hakedişten gelen hareket silinemez; kaynak belgeyi düzeltin ya da iptal edin.");
        }

        // ========================= SÜT FİYATLAMA =========================
        public static Kayit TarifeBul(Uygulama app, string tur, string tarih)
        {
            // Normalised so the ordinal comparisons below match on the day.
            tarih = Gun(tarih);
            // En yeni geçerlilik başlangıcından geriye; tarihi kapsayan ilk aktif tarife alınır.
            var liste = app.Db.Satirlar("SELECT * FROM `sut_tarife` WHERE `hayvan_turu` = ? AND `aktif` = 1 ORDER BY `gecerlilik_bas` DESC, `id` DESC", tur);
            foreach(var t in liste)
            {
                // A tariff starting after the date is skipped; an empty start or end counts as
                // open-ended.
                if(!t["gecerlilik_bas"].Bos() && string.CompareOrdinal(t.Metin("gecerlilik_bas"), tarih) > 0) continue;
                if(!t["gecerlilik_bit"].Bos() && string.CompareOrdinal(t.Metin("gecerlilik_bit"), tarih) < 0) continue;
                // Because of the ordering, the newest active tariff covering the date wins, and on
                // equal starts the higher id wins.
                return t;
            }
            return null;
        }

        // Kabulün litre fiyatı: taban fiyat + yağ/protein primi (referanstan her 0,1 puan fark için)
        // + soğutmalı tank primi + üreticinin özel fiyat farkı − somatik hücre ve bakteri cezaları.
        // Negatif prim, prim alt sınırıyla kısılır; sonuç sıfırın altına inmez.
        public static Fiyat SutFiyati(Kayit tr, Kayit k, Kayit? u = null)
        {
            // The true flag marks the price as unpriced rather than a real zero price.
            if(tr == null) return new Fiyat(0, 0, true); // tarifesiz: fiyatsız kabul
            decimal baz = tr.Ondalik("baz_fiyat"), prim = 0;
            // The premium is paid per 0.1 point, rounded to whole steps. For example, fat 3.8
            // against a reference of 3.5 gives 3 steps, and at 0.10 per step adds 0.30.
            if(!k["yag"].NullVeyaBos() && tr.Ondalik("referans_yag") > 0) prim += Yuvarla((k.Ondalik("yag") - tr.Ondalik("referans_yag")) / 0.1m, 0) * tr.Ondalik("yag_primi");
            if(!k["protein"].NullVeyaBos() && tr.Ondalik("referans_protein") > 0) prim += Yuvarla((k.Ondalik("protein") - tr.Ondalik("referans_protein")) / 0.1m, 0) * tr.Ondalik("protein_primi");
            // Only a negative premium is limited. For example, −0.5 with a floor of 0.3 becomes
            // −0.3.
            decimal pas = tr.Ondalik("prim_alt_siniri"); if(pas > 0) prim = Math.Max(prim, -pas);
            decimal sog = u != null && !u["sogutmali_tank"].Bos() ? tr.Ondalik("sogutma_primi") : 0;
            decimal ozel = u != null ? u.Ondalik("ozel_fiyat_farki") : 0;
            long shs = k.Tam("shs"), bak = k.Tam("bakteri");
            decimal ceza = 0;
            // The higher somatic-cell threshold is tested first, so at most one somatic penalty
            // applies; the bacteria penalty adds on top independently.
            if(tr.Tam("shs_esik_2") > 0 && shs >= tr.Tam("shs_esik_2")) ceza += tr.Ondalik("shs_ceza_2");
            else if(tr.Tam("shs_esik_1") > 0 && shs >= tr.Tam("shs_esik_1")) ceza += tr.Ondalik("shs_ceza_1");
            if(tr.Tam("bakteri_esik") > 0 && bak >= tr.Tam("bakteri_esik")) ceza += tr.Ondalik("bakteri_ceza");
            // For example, base 10 plus premium 0.3 and cooling 0.2, minus penalty 0.5, gives
            // 10.0; a negative sum gives 0. The second value is the difference from the base
            // price.
            decimal net = Yuvarla(Math.Max(0, baz + prim + sog + ozel - ceza), 4);
            return new Fiyat(net, Yuvarla(net - baz, 4), false);
        }

        // Kabul analizinde sınır dışı değerler için uyarı metinleri: asitlik, sıcaklık, alkol testi.
        public static List<string> LimitDisi(Uygulama app, Kayit s)
        {
            var a = new List<string>();
            // Acidity and temperature limits come from sector settings, with 8 as the fallback for
            // both; a field left empty is not checked.
            decimal asitsinir = app.SektorAyarOndalik("max_asitlik_sh", 8);
            if(!s["asitlik_sh"].NullVeyaBos() && s.Ondalik("asitlik_sh") > asitsinir) a.Add("asitlik " + L(s["asitlik_sh"], 1) + " SH (sınır " + L(asitsinir, 1) + ")");
            decimal sicaklik = app.SektorAyarOndalik("max_sut_sicaklik", 8);
            if(!s["sicaklik_c"].NullVeyaBos() && s.Ondalik("sicaklik_c") > sicaklik) a.Add("sıcaklık " + L(s["sicaklik_c"], 1) + " °C (sınır " + L(sicaklik, 1) + ")");
            // Any clotting in the alcohol test adds a warning regardless of other values.
            if(s.Metin("alkol") == "pihtilasti") a.Add("alkol testinde pıhtılaşma");
            return a;
        }

        // Otomatik tank lot no: T-yymmdd-{S|A}-{nokta}-{tür}, gerekirse -2, -3...
        public static string TankLotNo(Uygulama app, string tarih, string vardiya, string nokta, string tur, long? haric = null)
        {
            // An unparseable date falls back to today.
            var d = Cevir.Tarih(Gun(tarih)) ?? Saat.Bugun;
            // Evening shifts get A and every other shift S; unknown points and types use the
            // fallback codes.
            string temel = "T-" + d.ToString("yyMMdd", Inv) + "-" + (vardiya == "aksam" ? "A" : "S") + "-" + (NoktaKod.TryGetValue(nokta, out var nk) ? nk : "KAP") + "-" + (TurKod.TryGetValue(tur, out var tk) ? tk : "IN");
            string no = temel; int i = 1;
            while(app.Db.DegerTam("SELECT COUNT(*) FROM `sut_kabul` WHERE `tank_lot_no` = ?" + (haric is > 0 ? " AND `id` <> " + haric.Value.ToString(Inv) : ""), no) > 0) no = temel + "-" + (++i).ToString(Inv);
            return no;
        }
    }
}
