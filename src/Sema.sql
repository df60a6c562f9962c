-- MandıraLot veritabanı şeması (MariaDB). Program her açılışta bu dosyanın tamamını tek komut
-- olarak çalıştırır. Her tablo CREATE TABLE IF NOT EXISTS ile kurulduğundan tekrar çalışması
-- zararsızdır.
-- Tablo açıklaması (COMMENT) modülün bilgilerini taşır: kalem (satır tablosu, bağ kolonu
-- <üst tablo>_id), gorunum (kaydın görünen adı), islem (kayıt işlemleri), belge (ad:Başlık).
-- Kolon açıklaması, seçenek adını gösterilen kolonlar için değer=Etiket listesidir.
-- Programın okuyup hiç yazmadığı kolonlar (hesaplanan tutarlar, numaralar) üretilen kolondur.

-- ===================================================================== Sistem tabloları

CREATE TABLE IF NOT EXISTS `ayar` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `anahtar` VARCHAR(191) NOT NULL,
  `deger` TEXT NULL,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP,
  UNIQUE KEY `uk_ayar_anahtar` (`anahtar`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `sistem_kullanici` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `ad` VARCHAR(150) NULL,
  `eposta` VARCHAR(191) NOT NULL,
  `parola_hash` VARCHAR(255) NULL,
  `rol` VARCHAR(30) NULL,
  `aktif` TINYINT(1) DEFAULT 1,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP,
  UNIQUE KEY `uk_sistem_kullanici_eposta` (`eposta`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COMMENT='gorunum=ad';

CREATE TABLE IF NOT EXISTS `islem_kaydi` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `kullanici_id` BIGINT NULL,
  `islem` VARCHAR(30) NULL,
  `tablo` VARCHAR(64) NULL,
  `kayit_id` BIGINT NULL,
  `aciklama` TEXT NULL,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- ===================================================================== Üretici ve süt fiyatı

CREATE TABLE IF NOT EXISTS `uretici` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `kod` VARCHAR(20) AS (CONCAT('U', LPAD(`id`, GREATEST(LENGTH(`id`), 4), '0'))) VIRTUAL,
  `ad_soyad` VARCHAR(150) NULL,
  `tckn_vkn` VARCHAR(20) NULL,
  `telefon` VARCHAR(30) NULL,
  `koy_mahalle` VARCHAR(100) NULL,
  `ilce` VARCHAR(100) NULL,
  `hayvan_turleri` VARCHAR(100) NULL,
  `hayvan_sayisi` INT NULL,
  `turkvet_no` VARCHAR(30) NULL,
  `iban` VARCHAR(40) NULL,
  `hesap_sahibi` VARCHAR(150) NULL,
  `stopaj_tabi` TINYINT(1) DEFAULT 0,
  `bagkur_tabi` TINYINT(1) DEFAULT 0,
  `sogutmali_tank` TINYINT(1) DEFAULT 0,
  `nakliye_kesintisi` DECIMAL(10,4) DEFAULT 0,
  `ozel_fiyat_farki` DECIMAL(10,4) DEFAULT 0,
  `sozlesme_bitis` DATE NULL,
  `ari_belge_bitis` DATE NULL,
  `durum` VARCHAR(20) DEFAULT 'aktif',
  `kvkk_onay` TINYINT(1) DEFAULT 0,
  `whatsapp_izin` TINYINT(1) DEFAULT 0,
  `notlar` TEXT NULL,
  `antibiyotik_sayisi` INT DEFAULT 0,
  `blokaj_kaldirma` DATETIME NULL,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COMMENT='gorunum=ad_soyad';

-- Varsayılanlar demodaki tarifenin kendi sözlerinden: referans yağ %3,6 / protein %3,2, 0,1 puan
-- başına yağ 0,12 TL, protein 0,15 TL. SHS 1. eşiği 400 000 (üretici karnesinin yedek eşiği),
-- 2. eşiği 500 000, bakteri eşiği 100 000, eksi prim en fazla 1,00 TL/L.
CREATE TABLE IF NOT EXISTS `sut_tarife` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `ad` VARCHAR(150) NULL,
  `hayvan_turu` VARCHAR(20) NULL,
  `gecerlilik_bas` DATE NULL,
  `gecerlilik_bit` DATE NULL,
  `baz_fiyat` DECIMAL(12,4) DEFAULT 0,
  `usk_fiyati` DECIMAL(12,4) NULL,
  `referans_yag` DECIMAL(6,2) DEFAULT 3.60,
  `referans_protein` DECIMAL(6,2) DEFAULT 3.20,
  `yag_primi` DECIMAL(10,4) DEFAULT 0.12,
  `protein_primi` DECIMAL(10,4) DEFAULT 0.15,
  `prim_alt_siniri` DECIMAL(10,4) DEFAULT 1.00,
  `sogutma_primi` DECIMAL(10,4) DEFAULT 0,
  `shs_esik_1` INT DEFAULT 400000,
  `shs_ceza_1` DECIMAL(10,4) DEFAULT 0.30,
  `shs_esik_2` INT DEFAULT 500000,
  `shs_ceza_2` DECIMAL(10,4) DEFAULT 0.60,
  `bakteri_esik` INT DEFAULT 100000,
  `bakteri_ceza` DECIMAL(10,4) DEFAULT 0.30,
  `aktif` TINYINT(1) DEFAULT 1,
  `aciklama` TEXT NULL,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COMMENT='gorunum=ad';

-- ===================================================================== Süt kabulü (tank lotu)

CREATE TABLE IF NOT EXISTS `sut_kabul` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `fis_no` VARCHAR(20) AS (CONCAT('SK-', LPAD(`id`, GREATEST(LENGTH(`id`), 6), '0'))) VIRTUAL,
  `tank_lot_no` VARCHAR(40) NULL,
  `tarih` DATE NULL,
  `vardiya` VARCHAR(10) DEFAULT 'sabah',
  `toplama` VARCHAR(20) DEFAULT 'kapi',
  `hayvan_turu` VARCHAR(20) DEFAULT 'inek',
  `guzergah` VARCHAR(100) NULL,
  `arac_plaka` VARCHAR(20) NULL,
  `tank_sicaklik_c` DECIMAL(5,2) NULL,
  `tank_antibiyotik` VARCHAR(20) NULL,
  `teslim_alan` BIGINT NULL,
  `durum` VARCHAR(20) DEFAULT 'acik',
  `aciklama` TEXT NULL,
  `toplam_litre` DECIMAL(12,2) DEFAULT 0,
  `ret_litre` DECIMAL(12,2) DEFAULT 0,
  `toplam_tutar` DECIMAL(14,2) DEFAULT 0,
  `ort_yag` DECIMAL(6,2) NULL,
  `ort_protein` DECIMAL(6,2) NULL,
  `ort_birim_fiyat` DECIMAL(12,4) DEFAULT 0,
  `kullanilan_litre` DECIMAL(12,2) DEFAULT 0,
  `cig_satis_litre` DECIMAL(12,2) DEFAULT 0,
  `kalan_litre` DECIMAL(12,2) DEFAULT 0,
  `kapanis_sayim_litre` DECIMAL(12,2) NULL,
  `kayip_litre` DECIMAL(12,2) DEFAULT 0,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COMMENT='kalem=sut_kabul_kalem; gorunum=tank_lot_no; islem=s:hizli-sut-kabul; belge=sut-alim-fisleri:Süt alım fişleri';

CREATE TABLE IF NOT EXISTS `sut_kabul_kalem` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `sut_kabul_id` BIGINT NULL,
  `uretici_id` BIGINT NULL,
  `kg` DECIMAL(12,2) NULL,
  `litre` DECIMAL(12,2) NULL,
  `yag` DECIMAL(5,2) NULL,
  `protein` DECIMAL(5,2) NULL,
  `asitlik_sh` DECIMAL(5,2) NULL,
  `sicaklik_c` DECIMAL(5,2) NULL,
  `antibiyotik` VARCHAR(20) NULL,
  `alkol` VARCHAR(20) NULL,
  `shs` INT NULL,
  `bakteri` INT NULL,
  `kabul_durumu` VARCHAR(20) DEFAULT 'kabul',
  `ret_nedeni` VARCHAR(20) NULL COMMENT 'antibiyotik=Antibiyotik pozitif, asitlik=Asitlik, sicaklik=Sıcaklık, su_katkisi=Su katkısı, koku_renk=Koku / renk, alkol=Alkol testi, diger=Diğer',
  `birim_fiyat` DECIMAL(12,4) NULL,
  `prim_ceza` DECIMAL(12,4) NULL,
  `tutar` DECIMAL(14,2) NULL,
  `hakedis_id` BIGINT NULL,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP,
  KEY `ix_sut_kabul_kalem_sut_kabul_id` (`sut_kabul_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- ===================================================================== Süt hakedişi

CREATE TABLE IF NOT EXISTS `sut_hakedis` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `no` VARCHAR(20) AS (CONCAT('HK-', LPAD(`id`, GREATEST(LENGTH(`id`), 5), '0'))) VIRTUAL,
  `uretici_id` BIGINT NULL,
  `baslangic` DATE NULL,
  `bitis` DATE NULL,
  `donem` VARCHAR(60) NULL,
  `teslim_gun` INT DEFAULT 0,
  `litre` DECIMAL(14,2) DEFAULT 0,
  `ort_yag` DECIMAL(6,2) NULL,
  `ort_protein` DECIMAL(6,2) NULL,
  `brut_tutar` DECIMAL(14,2) DEFAULT 0,
  `prim_ceza` DECIMAL(14,2) DEFAULT 0,
  `nakliye_kesintisi` DECIMAL(14,2) DEFAULT 0,
  `stopaj` DECIMAL(14,2) DEFAULT 0,
  `bagkur` DECIMAL(14,2) DEFAULT 0,
  `mahsup` DECIMAL(14,2) DEFAULT 0,
  `devreden_borc` DECIMAL(14,2) DEFAULT 0,
  `net_odenecek` DECIMAL(14,2) AS (COALESCE(`brut_tutar`, 0) - COALESCE(`nakliye_kesintisi`, 0) - COALESCE(`stopaj`, 0) - COALESCE(`bagkur`, 0) - COALESCE(`mahsup`, 0)) VIRTUAL,
  `iban` VARCHAR(40) NULL,
  `durum` VARCHAR(20) DEFAULT 'taslak',
  `onaylayan` BIGINT NULL,
  `onay_tarihi` DATETIME NULL,
  `odeme_plan` DATE NULL,
  `odeme_tarihi` DATE NULL,
  `e_mustahsil_durum` VARCHAR(20) DEFAULT 'hazir' COMMENT 'hazir=Hazır, disa_aktarildi=Aktarıldı, duzenlendi=Düzenlendi',
  `e_mustahsil_no` VARCHAR(40) NULL,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COMMENT='gorunum=no; belge=hakedis-pusulasi:Üretici hakediş pusulası';

-- ===================================================================== Girdi ve ambalaj lotları, ürünler, odalar

CREATE TABLE IF NOT EXISTS `girdi_lot` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `lot_kayit_no` VARCHAR(20) AS (CONCAT('GL-', LPAD(`id`, GREATEST(LENGTH(`id`), 5), '0'))) VIRTUAL,
  `girdi_adi` VARCHAR(150) NULL,
  `tur` VARCHAR(30) NULL,
  `birim` VARCHAR(10) NULL,
  `tedarikci` VARCHAR(150) NULL,
  `tedarikci_lot_no` VARCHAR(60) NULL,
  `fatura_no` VARCHAR(40) NULL,
  `giris_tarihi` DATE NULL,
  `skt` DATE NULL,
  `miktar` DECIMAL(14,3) DEFAULT 0,
  `birim_fiyat` DECIMAL(12,4) DEFAULT 0,
  `kullanilan` DECIMAL(14,3) DEFAULT 0,
  `kalan_miktar` DECIMAL(14,3) DEFAULT 0,
  `durum` VARCHAR(20) DEFAULT 'kullanimda',
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COMMENT='gorunum=lot_kayit_no';

CREATE TABLE IF NOT EXISTS `urun` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `kod` VARCHAR(20) NULL,
  `ad` VARCHAR(150) NULL,
  `kategori` VARCHAR(30) NULL,
  `sut_turu` VARCHAR(20) DEFAULT 'inek',
  `sut_karisim` VARCHAR(100) NULL,
  `cig_sutten` TINYINT(1) DEFAULT 0,
  `ambalaj` VARCHAR(30) NULL,
  `paket_kg` DECIMAL(10,3) NULL,
  `satis_birimi` VARCHAR(10) DEFAULT 'kg',
  `liste_fiyati` DECIMAL(12,2) NULL,
  `kdv_orani` DECIMAL(5,2) NULL,
  `barkod` VARCHAR(20) NULL,
  `hedef_randiman` DECIMAL(8,2) NULL,
  `hedef_fire` DECIMAL(5,2) NULL,
  `min_olgunlasma_gun` INT DEFAULT 0,
  `hedef_olgunlasma_gun` INT DEFAULT 0,
  `raf_omru_gun` INT NULL,
  `tarih_turu` VARCHAR(10) NULL,
  `saklama_kosulu` VARCHAR(100) NULL,
  `alerjen` VARCHAR(200) NULL,
  `bilesenler` TEXT NULL,
  `beslenme` TEXT NULL,
  `cografi_isaret` VARCHAR(150) NULL,
  `recete_maya_ml` DECIMAL(10,3) DEFAULT 0,
  `recete_kultur_g` DECIMAL(10,3) DEFAULT 0,
  `recete_cacl2_g` DECIMAL(10,3) DEFAULT 0,
  `recete_tuz_kg` DECIMAL(10,3) DEFAULT 0,
  `aktif` TINYINT(1) DEFAULT 1,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COMMENT='gorunum=ad';

CREATE TABLE IF NOT EXISTS `depo_oda` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `kod` VARCHAR(20) NULL,
  `ad` VARCHAR(150) NULL,
  `tur` VARCHAR(30) NULL,
  `arac_plaka` VARCHAR(20) NULL,
  `hedef_sicaklik_min` DECIMAL(5,1) NULL,
  `hedef_sicaklik_max` DECIMAL(5,1) NULL,
  `hedef_nem_min` DECIMAL(5,1) NULL,
  `hedef_nem_max` DECIMAL(5,1) NULL,
  `kapasite_kg` DECIMAL(12,2) NULL,
  `olcum_periyodu_saat` INT NULL,
  `aktif` TINYINT(1) DEFAULT 1,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COMMENT='gorunum=ad';

-- ===================================================================== Üretim partisi ve tüketimi

CREATE TABLE IF NOT EXISTS `uretim_partisi` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `parti_no` VARCHAR(20) AS (CONCAT('P', LPAD(`id`, GREATEST(LENGTH(`id`), 5), '0'))) VIRTUAL,
  `tarih` DATE DEFAULT (CURRENT_DATE),
  `urun_id` BIGINT NULL,
  `usta` BIGINT NULL,
  `pastorize` TINYINT(1) DEFAULT 0,
  `past_sicaklik` DECIMAL(5,1) NULL,
  `past_sure_sn` INT NULL,
  `mayalama_saati` VARCHAR(5) NULL,
  `mayalama_sicaklik` DECIMAL(5,1) NULL,
  `pihti_kesim` VARCHAR(5) NULL,
  `cikan_yas_kg` DECIMAL(12,2) NULL,
  `kalip_adedi` INT NULL,
  `pas_litre` DECIMAL(12,2) NULL,
  `depo_oda_id` BIGINT NULL,
  `raf_konum` VARCHAR(60) NULL,
  `not` TEXT NULL,
  `durum` VARCHAR(20) DEFAULT 'uretimde',
  `serbest_birakma` TEXT NULL,
  `haccp_uygun` TINYINT(1) DEFAULT 1,
  `kullanilan_sut_litre` DECIMAL(12,2) DEFAULT 0,
  `ort_yag` DECIMAL(6,2) NULL,
  `sut_maliyeti` DECIMAL(14,2) DEFAULT 0,
  `girdi_maliyeti` DECIMAL(14,2) DEFAULT 0,
  `genel_gider` DECIMAL(14,2) DEFAULT 0,
  `yan_urun_geliri` DECIMAL(14,2) DEFAULT 0,
  `randiman_sapma` DECIMAL(8,2) NULL,
  `olgunlasma_bas` DATE NULL,
  `min_bitis` DATE NULL,
  `planlanan_bitis` DATE NULL,
  `salamura_tuz` DECIMAL(5,2) NULL,
  `salamura_kontrol` DATE NULL,
  `salamura_sonraki` DATE NULL,
  `son_tartim_kg` DECIMAL(12,2) NULL,
  `son_tartim_tarihi` DATE NULL,
  `paketlenen_kg` DECIMAL(12,2) DEFAULT 0,
  `paketlenen_adet` INT DEFAULT 0,
  `uyarilar` TEXT NULL,
  `toplam_maliyet` DECIMAL(14,2) AS (COALESCE(`sut_maliyeti`, 0) + COALESCE(`girdi_maliyeti`, 0) + COALESCE(`genel_gider`, 0) - COALESCE(`yan_urun_geliri`, 0)) VIRTUAL,
  `randiman_l_kg` DECIMAL(10,2) AS (CASE WHEN `cikan_yas_kg` > 0 THEN ROUND(`kullanilan_sut_litre` / `cikan_yas_kg`, 2) END) VIRTUAL,
  `net_kg_maliyet` DECIMAL(14,2) AS (CASE
      WHEN `son_tartim_kg` > 0 THEN ROUND((COALESCE(`sut_maliyeti`, 0) + COALESCE(`girdi_maliyeti`, 0) + COALESCE(`genel_gider`, 0) - COALESCE(`yan_urun_geliri`, 0)) / `son_tartim_kg`, 2)
      WHEN `cikan_yas_kg` > 0 THEN ROUND((COALESCE(`sut_maliyeti`, 0) + COALESCE(`girdi_maliyeti`, 0) + COALESCE(`genel_gider`, 0) - COALESCE(`yan_urun_geliri`, 0)) / `cikan_yas_kg`, 2)
    END) VIRTUAL,
  `fire_yuzde` DECIMAL(7,2) AS (CASE WHEN `son_tartim_kg` > 0 AND `cikan_yas_kg` > 0 THEN ROUND((`cikan_yas_kg` - `son_tartim_kg`) / `cikan_yas_kg` * 100, 2) END) VIRTUAL,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COMMENT='kalem=uretim_tuketim; gorunum=parti_no';

CREATE TABLE IF NOT EXISTS `uretim_tuketim` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `uretim_partisi_id` BIGINT NULL,
  `kaynak` VARCHAR(10) NULL,
  `sut_kabul_id` BIGINT NULL,
  `girdi_lot_id` BIGINT NULL,
  `miktar` DECIMAL(14,3) DEFAULT 0,
  `birim` VARCHAR(10) NULL,
  `birim_maliyet` DECIMAL(12,4) NULL,
  `tutar` DECIMAL(14,2) NULL,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP,
  KEY `ix_uretim_tuketim_uretim_partisi_id` (`uretim_partisi_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- ===================================================================== Mamul lot

CREATE TABLE IF NOT EXISTS `mamul_lot` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `lot_no` VARCHAR(60) NULL,
  `parti_id` BIGINT NULL,
  `urun_id` BIGINT NULL,
  `uretim_tarihi` DATE NULL,
  `paketleme_tarihi` DATE NULL,
  `skt` DATE NULL,
  `adet` INT DEFAULT 0,
  `net_kg` DECIMAL(12,2) NULL,
  `kalan_adet` INT DEFAULT 0,
  `kalan_kg` DECIMAL(12,2) DEFAULT 0,
  `satis_birimi` VARCHAR(10) NULL,
  `liste_fiyati` DECIMAL(12,2) NULL,
  `kdv_orani` DECIMAL(5,2) NULL,
  `kg_maliyet` DECIMAL(12,2) NULL,
  `depo_oda_id` BIGINT NULL,
  `ambalaj_lot_id` BIGINT NULL,
  `kilit_gerekcesi` TEXT NULL,
  `durum` VARCHAR(20) DEFAULT 'satista',
  `etiket_basildi` TINYINT(1) DEFAULT 0,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COMMENT='gorunum=lot_no; belge=urun-etiketi:Ürün etiketi';

-- ===================================================================== Müşteri, sevkiyat, cari

CREATE TABLE IF NOT EXISTS `musteri` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `unvan` VARCHAR(200) NULL,
  `tur` VARCHAR(30) NULL,
  `vkn_tckn` VARCHAR(20) NULL,
  `vergi_dairesi` VARCHAR(100) NULL,
  `e_fatura` TINYINT(1) DEFAULT 0,
  `yetkili` VARCHAR(150) NULL,
  `telefon` VARCHAR(30) NULL,
  `eposta` VARCHAR(150) NULL,
  `il` VARCHAR(60) NULL,
  `ilce` VARCHAR(60) NULL,
  `adres` TEXT NULL,
  `plasiyer` BIGINT NULL,
  `guzergah_gunu` VARCHAR(60) NULL,
  `iskonto_yuzde` DECIMAL(5,2) DEFAULT 0,
  `vade_gun` INT DEFAULT 0,
  `risk_limiti` DECIMAL(14,2) DEFAULT 0,
  `min_raf_omru` DECIMAL(5,1) DEFAULT 0,
  `iade_kabul` TINYINT(1) DEFAULT 0,
  `aktif` TINYINT(1) DEFAULT 1,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COMMENT='gorunum=unvan';

CREATE TABLE IF NOT EXISTS `sevkiyat` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `belge_no` VARCHAR(20) AS (CONCAT('IRS-', LPAD(`id`, GREATEST(LENGTH(`id`), 6), '0'))) VIRTUAL,
  `tarih` DATE DEFAULT (CURRENT_DATE),
  `belge_turu` VARCHAR(10) DEFAULT 'satis' COMMENT 'satis=Satış, iade=İade, numune=Numune, imha=İmha',
  `musteri_id` BIGINT NULL,
  `plasiyer` BIGINT NULL,
  `sofor` VARCHAR(100) NULL,
  `arac_plaka` VARCHAR(20) NULL,
  `odeme_sekli` VARCHAR(20) DEFAULT 'acik_hesap',
  `teslim_alan` VARCHAR(100) NULL,
  `e_irsaliye_durum` VARCHAR(20) NULL,
  `e_irsaliye_no` VARCHAR(40) NULL,
  `aciklama` TEXT NULL,
  `ara_toplam` DECIMAL(14,2) DEFAULT 0,
  `iskonto_toplam` DECIMAL(14,2) DEFAULT 0,
  `kdv_toplam` DECIMAL(14,2) DEFAULT 0,
  `genel_toplam` DECIMAL(14,2) DEFAULT 0,
  `vade_tarihi` DATE NULL,
  `uyarilar` TEXT NULL,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COMMENT='kalem=sevkiyat_kalem; gorunum=belge_no';

-- Satır fiyatı ve KDV oranı boşsa lottan alınır, bu yüzden varsayılanları boştur (0 değil).
CREATE TABLE IF NOT EXISTS `sevkiyat_kalem` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `sevkiyat_id` BIGINT NULL,
  `mamul_lot_id` BIGINT NULL,
  `adet` INT DEFAULT 0,
  `kg` DECIMAL(12,2) NULL,
  `satis_birimi` VARCHAR(10) NULL,
  `birim_fiyat` DECIMAL(12,4) NULL,
  `kdv_orani` DECIMAL(5,2) NULL,
  `iskonto` DECIMAL(5,2) DEFAULT 0,
  `tutar` DECIMAL(14,2) NULL,
  `iade_nedeni` VARCHAR(30) NULL,
  `iade_karari` VARCHAR(20) NULL,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP,
  KEY `ix_sevkiyat_kalem_sevkiyat_id` (`sevkiyat_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `cari_hareket` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `tarih` DATE NULL,
  `taraf` VARCHAR(10) NULL,
  `musteri_id` BIGINT NULL,
  `uretici_id` BIGINT NULL,
  `tur` VARCHAR(20) NULL,
  `miktar` DECIMAL(14,3) NULL,
  `birim_fiyat` DECIMAL(12,4) NULL,
  `tutar` DECIMAL(14,2) DEFAULT 0,
  `borc` DECIMAL(14,2) DEFAULT 0,
  `alacak` DECIMAL(14,2) DEFAULT 0,
  `odeme_yontemi` VARCHAR(20) NULL,
  `cek_vade` DATE NULL,
  `plasiyer` BIGINT NULL,
  `sevkiyat_id` BIGINT NULL,
  `hakedis_id` BIGINT NULL,
  `aciklama` TEXT NULL,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COMMENT='gorunum=aciklama';

-- ===================================================================== Kalite (HACCP) kayıtları

CREATE TABLE IF NOT EXISTS `kalite_kaydi` (
  `id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `kayit_turu` VARCHAR(30) NULL COMMENT 'oda_sicakligi=Oda sıcaklığı, salamura_tuz=Salamura tuzu, pastorizasyon=Pastörizasyon, ph_olcum=pH ölçümü, su_klor=Su klor ölçümü, cip_temizlik=CIP temizliği, hasere_kontrol=Haşere kontrolü, kalibrasyon=Kalibrasyon, resmi_denetim=Resmî denetim, musteri_sikayeti=Müşteri şikâyeti, geri_cagirma=Geri çağırma',
  `tarih_saat` DATETIME NULL,
  `depo_oda_id` BIGINT NULL,
  `parti_id` BIGINT NULL,
  `mamul_lot_id` BIGINT NULL,
  `musteri_id` BIGINT NULL,
  `olculen_deger` DECIMAL(12,3) NULL,
  `birim` VARCHAR(10) NULL,
  `alt_limit` DECIMAL(12,3) NULL,
  `ust_limit` DECIMAL(12,3) NULL,
  `uygun` TINYINT(1) DEFAULT 1,
  `duzeltici_faaliyet` TEXT NULL,
  `durum` VARCHAR(20) DEFAULT 'acik',
  `kapanis_tarihi` DATE NULL,
  `sonraki_kontrol` DATE NULL,
  `sorumlu` BIGINT NULL,
  `aciklama` TEXT NULL,
  `toplanan_kg` DECIMAL(12,2) NULL,
  `etkilenen_musteri` INT NULL,
  `sevk_edilen_kg` DECIMAL(12,2) NULL,
  `olusturma` DATETIME DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COMMENT='gorunum=kayit_turu';
