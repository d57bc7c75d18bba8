-- Bundled route catalog of Melsavio. make-routes-db.sh turns this file into routes.db,
-- which is copied beside the executable. Tables and columns are the ones the app reads
-- (AirlineService, DbRouteSource, AirlineFleets, RouteUpdateService, ReviewedRouteCatalogBuilder).
-- Airports are a subset of Melsavio/Data/AirportCatalog.json; block times follow
-- RouteDataLoader.EstimateBlockTime; flight numbers and fleet counts are approximate.
PRAGMA foreign_keys=ON;

CREATE TABLE meta(
    schema_version INTEGER NOT NULL,
    generated_at TEXT NOT NULL
);

CREATE TABLE airlines(
    icao TEXT PRIMARY KEY COLLATE NOCASE,
    iata TEXT,
    name TEXT NOT NULL,
    country_code TEXT,
    star_rating INTEGER NOT NULL DEFAULT 1,
    base_hourly_rate REAL NOT NULL DEFAULT 25,
    hub_airports TEXT,
    description TEXT
);

CREATE TABLE airports(
    icao TEXT PRIMARY KEY,
    iata TEXT,
    name TEXT,
    timezone TEXT
);

CREATE TABLE routes(
    id INTEGER PRIMARY KEY,
    airline_icao TEXT NOT NULL REFERENCES airlines(icao),
    origin TEXT NOT NULL REFERENCES airports(icao),
    dest TEXT NOT NULL REFERENCES airports(icao),
    weekly_freq INTEGER,
    block_time_min INTEGER,
    dep_scheduled TEXT,
    arr_scheduled TEXT,
    flight_iata TEXT,
    flight_icao TEXT,
    first_seen_utc TEXT,
    last_seen_utc TEXT,
    last_checked_utc TEXT,
    source TEXT,
    confidence TEXT,
    archive_pack_id TEXT,               -- store route pack that unlocks a historic route (DbRouteSource)
    UNIQUE(airline_icao, origin, dest, archive_pack_id)
);

CREATE TABLE aircraft_types(
    icao_type TEXT PRIMARY KEY,
    display_name TEXT NOT NULL,
    family TEXT,
    category INTEGER NOT NULL,          -- 0 regional, 1 narrow-body, 2 wide-body
    usable_range_nm INTEGER NOT NULL
);

CREATE TABLE airline_fleet(
    airline_icao TEXT NOT NULL REFERENCES airlines(icao),
    icao_type TEXT NOT NULL REFERENCES aircraft_types(icao_type),
    aircraft_count INTEGER,
    source TEXT,
    source_url TEXT,
    as_of_utc TEXT,
    confidence TEXT,
    PRIMARY KEY(airline_icao, icao_type)
);

-- Operational flight rows; a shipped catalog holds none.
CREATE TABLE flights(
    id INTEGER PRIMARY KEY,
    airline_icao TEXT,
    flight_icao TEXT,
    origin TEXT,
    dest TEXT,
    dep_utc TEXT,
    arr_utc TEXT
);

INSERT INTO meta(schema_version, generated_at) VALUES(2, '2026-12-10T00:00:00Z');

-- icao, iata, name, country_code, star_rating, base_hourly_rate, hub_airports, description
INSERT INTO airlines VALUES
  ('ASV', 'RS', 'Air Seoul', 'KR', 1, 25.0, 'RKSI', 'Asiana Airlines'' low-cost subsidiary'),
  ('EOK', 'RF', 'Aero K', 'KR', 1, 25.0, 'RKTU', 'Low-cost carrier based in Cheongju'),
  ('PTA', 'WE', 'Parata Air', 'KR', 1, 25.0, 'RKSI,RKNY', 'Korean carrier flying from Yangyang and Incheon'),
  ('KOR', 'JS', 'Air Koryo', 'KP', 1, 25.0, 'ZKPY', 'North Korea''s national airline'),
  ('EDV', '9E', 'Endeavor Air', 'US', 1, 25.0, 'KATL,KDTW,KMSP,KJFK,KLGA', 'Delta Connection regional operator'),
  ('SKW', 'OO', 'SkyWest Airlines', 'US', 1, 25.0, 'KDEN,KSLC,KORD,KLAX,KSFO,KSEA,KPHX,KDFW', 'Regional operator for United, Delta, American and Alaska'),
  ('ENY', 'MQ', 'Envoy Air', 'US', 1, 25.0, 'KORD,KDFW,KMIA', 'American Eagle regional operator'),
  ('ABL', 'BX', 'Air Busan', 'KR', 2, 35.0, 'RKPK', 'Busan-based low-cost carrier'),
  ('ESR', 'ZE', 'EASTAR JET', 'KR', 2, 35.0, 'RKSS,RKSI,RKPC,RKPK', 'Korean low-cost carrier'),
  ('JJA', '7C', 'Jeju Air', 'KR', 3, 55.0, 'RKSI', 'Korea''s largest low-cost carrier'),
  ('JNA', 'LJ', 'Jin Air', 'KR', 3, 55.0, 'RKSI', 'Korean Air''s low-cost subsidiary'),
  ('JBU', 'B6', 'JetBlue', 'US', 4, 85.0, 'KJFK,KBOS', 'New York-based airline'),
  ('ASA', 'AS', 'Alaska Airlines', 'US', 4, 85.0, 'KSEA', 'Seattle-based airline'),
  ('KAL', 'KE', 'Korean Air', 'KR', 5, 130.0, 'RKSI', 'Excellence in Flight'),
  ('AAR', 'OZ', 'Asiana Airlines', 'KR', 5, 130.0, 'RKSI', 'Korea''s second flag carrier'),
  ('DAL', 'DL', 'Delta Air Lines', 'US', 5, 130.0, 'KATL,KDTW,KLAX,KMSP,KJFK,KSLC', 'Keep climbing'),
  ('UAL', 'UA', 'United Airlines', 'US', 5, 130.0, 'KORD,KDEN,KIAH,KLAX,KEWR,KSFO,KIAD', 'Good leads the way'),
  ('SIA', 'SQ', 'Singapore Airlines', 'SG', 5, 130.0, 'WSSS', 'The world''s most awarded airline'),
  ('BAW', 'BA', 'British Airways', 'GB', 5, 130.0, 'EGLL', 'To Fly. To Serve.'),
  ('DLH', 'LH', 'Lufthansa', 'DE', 5, 130.0, 'EDDF,EDDM', 'Say yes to the world'),
  ('JAL', 'JL', 'Japan Airlines (JAL)', 'JP', 5, 130.0, 'RJTT,RJOO', 'A New JAL');

INSERT INTO airports VALUES
  ('KJFK', 'JFK', 'John F Kennedy International Airport', 'America/New_York'),
  ('KEWR', 'EWR', 'Newark Liberty International Airport', 'America/New_York'),
  ('KLAX', 'LAX', 'Los Angeles International Airport', 'America/Los_Angeles'),
  ('KORD', 'ORD', 'Chicago O''Hare International Airport', 'America/Chicago'),
  ('KATL', 'ATL', 'Hartsfield Jackson Atlanta International Airport', 'America/New_York'),
  ('KDFW', 'DFW', 'Dallas Fort Worth International Airport', 'America/Chicago'),
  ('KDEN', 'DEN', 'Denver International Airport', 'America/Denver'),
  ('KDTW', 'DTW', 'Detroit Metropolitan Wayne County Airport', 'America/New_York'),
  ('KSEA', 'SEA', 'Seattle Tacoma International Airport', 'America/Los_Angeles'),
  ('KPIT', 'PIT', 'Pittsburgh International Airport', 'America/New_York'),
  ('CYYZ', 'YYZ', 'Toronto Pearson International Airport', 'America/Toronto'),
  ('CYVR', 'YVR', 'Vancouver International Airport', 'America/Vancouver'),
  ('EGLL', 'LHR', 'London Heathrow Airport', 'Europe/London'),
  ('TBPB', 'BGI', 'Grantley Adams International Airport', 'America/Barbados'),
  ('EDDF', 'FRA', 'Frankfurt am Main Airport', 'Europe/Berlin'),
  ('LFPG', 'CDG', 'Charles de Gaulle International Airport', 'Europe/Paris'),
  ('EHAM', 'AMS', 'Amsterdam Airport Schiphol', 'Europe/Amsterdam'),
  ('LSZH', 'ZRH', 'Zürich Airport', 'Europe/Zurich'),
  ('LEMD', 'MAD', 'Adolfo Suárez Madrid–Barajas Airport', 'Europe/Madrid'),
  ('LTFM', 'IST', 'Istanbul Airport', 'Europe/Istanbul'),
  ('RJAA', 'NRT', 'Narita International Airport', 'Asia/Tokyo'),
  ('RJTT', 'HND', 'Tokyo Haneda Airport', 'Asia/Tokyo'),
  ('RJBB', 'KIX', 'Kansai International Airport', 'Asia/Tokyo'),
  ('RKSI', 'ICN', 'Incheon International Airport', 'Asia/Seoul'),
  ('ZKHM', 'RGO', 'Orang Airport', 'Asia/Pyongyang'),
  ('ZKSE', 'YJS', 'Samjiyon Airport', 'Asia/Pyongyang'),
  ('VTBS', 'BKK', 'Suvarnabhumi Airport', 'Asia/Bangkok'),
  ('VHHH', 'HKG', 'Hong Kong International Airport', 'Asia/Hong_Kong'),
  ('WSSS', 'SIN', 'Singapore Changi Airport', 'Asia/Singapore'),
  ('VVDN', 'DAD', 'Da Nang International Airport', 'Asia/Ho_Chi_Minh'),
  ('PHNL', 'HNL', 'Daniel K Inouye International Airport', 'Pacific/Honolulu'),
  ('KSFO', 'SFO', 'San Francisco International Airport', 'America/Los_Angeles'),
  ('YSSY', 'SYD', 'Sydney Kingsford Smith International Airport', 'Australia/Sydney'),
  ('YMML', 'MEL', 'Melbourne International Airport', 'Australia/Melbourne'),
  ('OMDB', 'DXB', 'Dubai International Airport', 'Asia/Dubai'),
  ('OTHH', 'DOH', 'Hamad International Airport', 'Asia/Qatar'),
  ('OMAA', 'AUH', 'Abu Dhabi International Airport', 'Asia/Dubai'),
  ('OERK', 'RUH', 'King Khaled International Airport', 'Asia/Riyadh'),
  ('OEDF', 'DMM', 'King Fahd International Airport', 'Asia/Riyadh'),
  ('OEJN', 'JED', 'King Abdulaziz International Airport', 'Asia/Riyadh'),
  ('SBGR', 'GRU', 'São Paulo/Guarulhos International Airport', 'America/Sao_Paulo'),
  ('SCEL', 'SCL', 'Comodoro Arturo Merino Benítez International Airport', 'America/Santiago'),
  ('FAOR', 'JNB', 'OR Tambo International Airport', 'Africa/Johannesburg'),
  ('KLGA', 'LGA', 'La Guardia Airport', 'America/New_York'),
  ('KMIA', 'MIA', 'Miami International Airport', 'America/New_York'),
  ('KLAS', 'LAS', 'Harry Reid International Airport', 'America/Los_Angeles'),
  ('KBOS', 'BOS', 'General Edward Lawrence Logan International Airport', 'America/New_York'),
  ('KMSP', 'MSP', 'Minneapolis–Saint Paul International Airport', 'America/Chicago'),
  ('KPHX', 'PHX', 'Phoenix Sky Harbor International Airport', 'America/Phoenix'),
  ('KIAH', 'IAH', 'George Bush Intercontinental Houston Airport', 'America/Chicago'),
  ('KPHL', 'PHL', 'Philadelphia International Airport', 'America/New_York'),
  ('KCLT', 'CLT', 'Charlotte Douglas International Airport', 'America/New_York'),
  ('KSLC', 'SLC', 'Salt Lake City International Airport', 'America/Denver'),
  ('LIRF', 'FCO', 'Leonardo da Vinci–Fiumicino Airport', 'Europe/Rome'),
  ('ESSA', 'ARN', 'Stockholm-Arlanda Airport', 'Europe/Stockholm'),
  ('ENGM', 'OSL', 'Oslo Airport, Gardermoen', 'Europe/Oslo'),
  ('EKCH', 'CPH', 'Copenhagen Kastrup Airport', 'Europe/Copenhagen'),
  ('LOWW', 'VIE', 'Vienna International Airport', 'Europe/Vienna'),
  ('RKSS', 'GMP', 'Gimpo International Airport', 'Asia/Seoul'),
  ('RKPC', 'CJU', 'Jeju International Airport', 'Asia/Seoul'),
  ('RKPK', 'PUS', 'Gimhae International Airport', 'Asia/Seoul'),
  ('RKTU', 'CJJ', 'Cheongju International Airport', 'Asia/Seoul'),
  ('RKNY', 'YNY', 'Yangyang International Airport', 'Asia/Seoul'),
  ('RJOO', 'ITM', 'Osaka International Airport', 'Asia/Tokyo'),
  ('ZBAA', 'PEK', 'Beijing Capital International Airport', 'Asia/Shanghai'),
  ('ZSPD', 'PVG', 'Shanghai Pudong International Airport', 'Asia/Shanghai'),
  ('RCTP', 'TPE', 'Taiwan Taoyuan International Airport', 'Asia/Taipei'),
  ('WMKK', 'KUL', 'Kuala Lumpur International Airport', 'Asia/Kuala_Lumpur'),
  ('VVTS', 'SGN', 'Tan Son Nhat International Airport', 'Asia/Ho_Chi_Minh'),
  ('VIDP', 'DEL', 'Indira Gandhi International Airport', 'Asia/Kolkata'),
  ('VABB', 'BOM', 'Chhatrapati Shivaji International Airport', 'Asia/Kolkata'),
  ('NZAA', 'AKL', 'Auckland International Airport', 'Pacific/Auckland'),
  ('ZKPY', 'FNJ', 'Pyongyang Sunan International Airport', 'Asia/Pyongyang'),
  ('RJGG', 'NGO', 'Chubu Centrair International Airport', 'Asia/Tokyo'),
  ('OBBI', 'BAH', 'Bahrain International Airport', 'Asia/Bahrain'),
  ('CYUL', 'YUL', 'Montréal–Trudeau International Airport', 'America/Toronto'),
  ('LFMN', 'NCE', 'Nice Côte d''Azur Airport', 'Europe/Paris'),
  ('LEBL', 'BCN', 'Josep Tarradellas Barcelona–El Prat Airport', 'Europe/Madrid'),
  ('LOWG', 'GRZ', 'Graz Airport', 'Europe/Vienna'),
  ('EBBR', 'BRU', 'Brussels Airport', 'Europe/Brussels'),
  ('LHBP', 'BUD', 'Budapest Liszt Ferenc International Airport', 'Europe/Budapest'),
  ('LIML', 'LIN', 'Milano Linate Airport', 'Europe/Rome'),
  ('UBBB', 'GYD', 'Heydar Aliyev International Airport', 'Asia/Baku'),
  ('KAUS', 'AUS', 'Austin–Bergstrom International Airport', 'America/Chicago'),
  ('EDDM', 'MUC', 'Munich Airport', 'Europe/Berlin'),
  ('KIAD', 'IAD', 'Washington Dulles International Airport', 'America/New_York'),
  ('MMMX', 'MEX', 'Mexico City International Airport', 'America/Mexico_City');

-- icao_type, display_name, family, category, usable_range_nm
INSERT INTO aircraft_types VALUES
  ('A148', 'Antonov An-148', 'An-148', 0, 2400),
  ('CRJ2', 'Bombardier CRJ200', 'CRJ family', 0, 1300),
  ('CRJ7', 'Bombardier CRJ700', 'CRJ family', 0, 1350),
  ('CRJ9', 'Bombardier CRJ900', 'CRJ family', 0, 1500),
  ('E145', 'Embraer ERJ-145', 'ERJ family', 0, 1200),
  ('E75L', 'Embraer E175', 'E-Jet family', 0, 2000),
  ('T204', 'Tupolev Tu-204', 'Tu-204', 1, 3500),
  ('BCS3', 'Airbus A220-300', 'A220 family', 1, 3350),
  ('A320', 'Airbus A320', 'A320 family', 1, 3000),
  ('A321', 'Airbus A321', 'A320 family', 1, 2900),
  ('A21N', 'Airbus A321neo', 'A320 family', 1, 3500),
  ('B738', 'Boeing 737-800', '737 family', 1, 2900),
  ('B739', 'Boeing 737-900ER', '737 family', 1, 2900),
  ('B38M', 'Boeing 737 MAX 8', '737 family', 1, 3500),
  ('B763', 'Boeing 767-300ER', '767 family', 2, 5900),
  ('A333', 'Airbus A330-300', 'A330 family', 2, 6000),
  ('A359', 'Airbus A350-900', 'A350 family', 2, 8100),
  ('A35K', 'Airbus A350-1000', 'A350 family', 2, 8700),
  ('A388', 'Airbus A380-800', 'A380', 2, 8000),
  ('B748', 'Boeing 747-8', '747 family', 2, 7700),
  ('B772', 'Boeing 777-200ER', '777 family', 2, 7000),
  ('B77W', 'Boeing 777-300ER', '777 family', 2, 7300),
  ('B789', 'Boeing 787-9', '787 family', 2, 7500),
  ('B78X', 'Boeing 787-10', '787 family', 2, 6300);

-- airline_icao, icao_type, aircraft_count (approximate), source, source_url, as_of_utc, confidence
INSERT INTO airline_fleet VALUES
  ('ASV', 'A321', 6, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('EOK', 'A320', 6, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('PTA', 'A320', 2, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('PTA', 'A321', 2, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('PTA', 'A333', 2, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('KOR', 'T204', 2, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('KOR', 'A148', 2, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('EDV', 'CRJ9', 120, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('SKW', 'E75L', 250, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('SKW', 'CRJ7', 100, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('SKW', 'CRJ2', 140, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('ENY', 'E75L', 160, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('ENY', 'E145', 40, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('ABL', 'A321', 14, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('ABL', 'A320', 6, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('ABL', 'A21N', 4, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('ESR', 'B38M', 6, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('ESR', 'B738', 8, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('JJA', 'B738', 40, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('JJA', 'B38M', 6, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('JNA', 'B738', 20, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('JNA', 'B772', 4, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('JBU', 'A320', 130, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('JBU', 'A321', 60, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('JBU', 'A21N', 40, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('JBU', 'BCS3', 40, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('ASA', 'B739', 80, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('ASA', 'B738', 60, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('ASA', 'B38M', 50, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('KAL', 'B77W', 25, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('KAL', 'B789', 10, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('KAL', 'A333', 10, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('KAL', 'A388', 6, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('KAL', 'A21N', 20, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('KAL', 'B738', 10, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('AAR', 'A359', 15, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('AAR', 'A333', 15, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('AAR', 'A321', 12, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('AAR', 'A388', 6, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('DAL', 'A21N', 60, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('DAL', 'B739', 160, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('DAL', 'A321', 127, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('DAL', 'A359', 30, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('DAL', 'B763', 40, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('UAL', 'B789', 40, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('UAL', 'B772', 55, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('UAL', 'B739', 150, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('UAL', 'A320', 95, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('UAL', 'B38M', 80, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('SIA', 'A359', 60, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('SIA', 'B77W', 20, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('SIA', 'A388', 12, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('SIA', 'B78X', 20, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('BAW', 'A320', 70, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('BAW', 'B77W', 16, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('BAW', 'A35K', 18, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('BAW', 'B789', 18, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('DLH', 'A320', 60, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('DLH', 'A321', 60, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('DLH', 'A359', 30, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('DLH', 'B748', 19, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('JAL', 'B789', 22, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('JAL', 'A359', 16, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('JAL', 'B738', 40, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate'),
  ('JAL', 'A35K', 8, 'seed', NULL, '2026-01-01T00:00:00Z', 'approximate');

-- One direction per city pair; the app adds the return leg itself.
INSERT INTO routes(airline_icao, origin, dest, weekly_freq, block_time_min, flight_iata, flight_icao, source, confidence) VALUES
  ('ASV', 'RKSI', 'RJBB', 7, 96, 'RS101', 'ASV101', 'seed', 'seed'),  -- 465 nm
  ('ASV', 'RKSI', 'RJAA', 7, 124, 'RS103', 'ASV103', 'seed', 'seed'),  -- 679 nm
  ('ASV', 'RKSI', 'VVDN', 7, 245, 'RS105', 'ASV105', 'seed', 'seed'),  -- 1610 nm
  ('ASV', 'RKSI', 'RCTP', 7, 138, 'RS107', 'ASV107', 'seed', 'seed'),  -- 790 nm
  ('EOK', 'RKTU', 'RKPC', 7, 61, 'RF101', 'EOK101', 'seed', 'seed'),  -- 199 nm
  ('EOK', 'RKTU', 'RJAA', 7, 117, 'RF103', 'EOK103', 'seed', 'seed'),  -- 626 nm
  ('EOK', 'RKTU', 'RJBB', 7, 87, 'RF105', 'EOK105', 'seed', 'seed'),  -- 402 nm
  ('EOK', 'RKTU', 'RCTP', 7, 135, 'RF107', 'EOK107', 'seed', 'seed'),  -- 769 nm
  ('PTA', 'RKNY', 'RKPC', 7, 73, 'WE101', 'PTA101', 'seed', 'seed'),  -- 293 nm
  ('PTA', 'RKSI', 'RJAA', 7, 124, 'WE103', 'PTA103', 'seed', 'seed'),  -- 679 nm
  ('PTA', 'RKSI', 'RJBB', 7, 96, 'WE105', 'PTA105', 'seed', 'seed'),  -- 465 nm
  ('PTA', 'RKSI', 'VVDN', 7, 245, 'WE107', 'PTA107', 'seed', 'seed'),  -- 1610 nm
  ('KOR', 'ZKPY', 'ZBAA', 7, 90, 'JS101', 'KOR101', 'seed', 'seed'),  -- 423 nm
  ('KOR', 'ZKPY', 'ZKHM', 7, 64, 'JS103', 'KOR103', 'seed', 'seed'),  -- 225 nm
  ('KOR', 'ZKPY', 'ZKSE', 7, 62, 'JS105', 'KOR105', 'seed', 'seed'),  -- 204 nm
  ('EDV', 'KDTW', 'KPIT', 7, 58, '9E101', 'EDV101', 'seed', 'seed'),  -- 174 nm
  ('EDV', 'KDTW', 'KBOS', 7, 106, '9E103', 'EDV103', 'seed', 'seed'),  -- 548 nm
  ('EDV', 'KDTW', 'KPHL', 7, 86, '9E105', 'EDV105', 'seed', 'seed'),  -- 393 nm
  ('EDV', 'KMSP', 'KDTW', 7, 95, '9E107', 'EDV107', 'seed', 'seed'),  -- 458 nm
  ('EDV', 'KMSP', 'KORD', 7, 73, '9E109', 'EDV109', 'seed', 'seed'),  -- 290 nm
  ('EDV', 'KJFK', 'KBOS', 7, 56, '9E111', 'EDV111', 'seed', 'seed'),  -- 162 nm
  ('EDV', 'KLGA', 'KDTW', 7, 92, '9E113', 'EDV113', 'seed', 'seed'),  -- 435 nm
  ('EDV', 'KLGA', 'KATL', 7, 121, '9E115', 'EDV115', 'seed', 'seed'),  -- 661 nm
  ('EDV', 'KATL', 'KCLT', 7, 61, '9E117', 'EDV117', 'seed', 'seed'),  -- 197 nm
  ('EDV', 'KATL', 'KPIT', 7, 95, '9E119', 'EDV119', 'seed', 'seed'),  -- 458 nm
  ('SKW', 'KDEN', 'KSLC', 7, 79, 'OO101', 'SKW101', 'seed', 'seed'),  -- 339 nm
  ('SKW', 'KDEN', 'KPHX', 7, 103, 'OO103', 'SKW103', 'seed', 'seed'),  -- 523 nm
  ('SKW', 'KSLC', 'KSEA', 7, 113, 'OO105', 'SKW105', 'seed', 'seed'),  -- 598 nm
  ('SKW', 'KSLC', 'KLAS', 7, 77, 'OO107', 'SKW107', 'seed', 'seed'),  -- 320 nm
  ('SKW', 'KLAX', 'KSFO', 7, 73, 'OO109', 'SKW109', 'seed', 'seed'),  -- 293 nm
  ('SKW', 'KLAX', 'KPHX', 7, 77, 'OO111', 'SKW111', 'seed', 'seed'),  -- 321 nm
  ('SKW', 'KSFO', 'KSEA', 7, 112, 'OO113', 'SKW113', 'seed', 'seed'),  -- 590 nm
  ('SKW', 'KORD', 'KDTW', 7, 61, 'OO115', 'SKW115', 'seed', 'seed'),  -- 203 nm
  ('SKW', 'KORD', 'KMSP', 7, 73, 'OO117', 'SKW117', 'seed', 'seed'),  -- 290 nm
  ('SKW', 'KSEA', 'KORD', 7, 229, 'OO119', 'SKW119', 'seed', 'seed'),  -- 1491 nm
  ('SKW', 'KDFW', 'KDEN', 7, 108, 'OO121', 'SKW121', 'seed', 'seed'),  -- 557 nm
  ('ENY', 'KORD', 'KMSP', 7, 73, 'MQ101', 'ENY101', 'seed', 'seed'),  -- 290 nm
  ('ENY', 'KORD', 'KDTW', 7, 61, 'MQ103', 'ENY103', 'seed', 'seed'),  -- 203 nm
  ('ENY', 'KORD', 'KPIT', 7, 82, 'MQ105', 'ENY105', 'seed', 'seed'),  -- 358 nm
  ('ENY', 'KDFW', 'KIAH', 7, 60, 'MQ107', 'ENY107', 'seed', 'seed'),  -- 195 nm
  ('ENY', 'KDFW', 'KAUS', 7, 57, 'MQ109', 'ENY109', 'seed', 'seed'),  -- 165 nm
  ('ENY', 'KDFW', 'KDEN', 7, 108, 'MQ111', 'ENY111', 'seed', 'seed'),  -- 557 nm
  ('ENY', 'KMIA', 'KATL', 7, 103, 'MQ113', 'ENY113', 'seed', 'seed'),  -- 518 nm
  ('ENY', 'KMIA', 'KCLT', 7, 109, 'MQ115', 'ENY115', 'seed', 'seed'),  -- 567 nm
  ('ABL', 'RKPK', 'RKPC', 7, 55, 'BX101', 'ABL101', 'seed', 'seed'),  -- 157 nm
  ('ABL', 'RKPK', 'RKSS', 7, 58, 'BX103', 'ABL103', 'seed', 'seed'),  -- 177 nm
  ('ABL', 'RKPK', 'RJBB', 7, 76, 'BX105', 'ABL105', 'seed', 'seed'),  -- 314 nm
  ('ABL', 'RKPK', 'RJAA', 7, 108, 'BX107', 'ABL107', 'seed', 'seed'),  -- 561 nm
  ('ABL', 'RKPK', 'RCTP', 7, 130, 'BX109', 'ABL109', 'seed', 'seed'),  -- 726 nm
  ('ESR', 'RKSS', 'RKPC', 7, 67, 'ZE101', 'ESR101', 'seed', 'seed'),  -- 243 nm
  ('ESR', 'RKSI', 'RJAA', 7, 124, 'ZE103', 'ESR103', 'seed', 'seed'),  -- 679 nm
  ('ESR', 'RKSI', 'VVDN', 7, 245, 'ZE105', 'ESR105', 'seed', 'seed'),  -- 1610 nm
  ('ESR', 'RKPK', 'RKPC', 7, 55, 'ZE107', 'ESR107', 'seed', 'seed'),  -- 157 nm
  ('JJA', 'RKSI', 'RJBB', 7, 96, '7C101', 'JJA101', 'seed', 'seed'),  -- 465 nm
  ('JJA', 'RKSI', 'RJAA', 7, 124, '7C103', 'JJA103', 'seed', 'seed'),  -- 679 nm
  ('JJA', 'RKSI', 'VTBS', 7, 293, '7C105', 'JJA105', 'seed', 'seed'),  -- 1981 nm
  ('JJA', 'RKSI', 'VVDN', 7, 245, '7C107', 'JJA107', 'seed', 'seed'),  -- 1610 nm
  ('JJA', 'RKSS', 'RKPC', 7, 67, '7C109', 'JJA109', 'seed', 'seed'),  -- 243 nm
  ('JJA', 'RKPK', 'RJBB', 7, 76, '7C111', 'JJA111', 'seed', 'seed'),  -- 314 nm
  ('JNA', 'RKSI', 'RJBB', 7, 96, 'LJ101', 'JNA101', 'seed', 'seed'),  -- 465 nm
  ('JNA', 'RKSI', 'RCTP', 7, 138, 'LJ103', 'JNA103', 'seed', 'seed'),  -- 790 nm
  ('JNA', 'RKSI', 'PHNL', 7, 553, 'LJ105', 'JNA105', 'seed', 'seed'),  -- 3970 nm
  ('JNA', 'RKSS', 'RKPC', 7, 67, 'LJ107', 'JNA107', 'seed', 'seed'),  -- 243 nm
  ('JNA', 'RKSI', 'VVTS', 7, 286, 'LJ109', 'JNA109', 'seed', 'seed'),  -- 1924 nm
  ('JBU', 'KJFK', 'KBOS', 7, 56, 'B6101', 'JBU101', 'seed', 'seed'),  -- 162 nm
  ('JBU', 'KJFK', 'KLAX', 7, 315, 'B6103', 'JBU103', 'seed', 'seed'),  -- 2146 nm
  ('JBU', 'KJFK', 'KSFO', 7, 327, 'B6105', 'JBU105', 'seed', 'seed'),  -- 2242 nm
  ('JBU', 'KJFK', 'KMIA', 7, 159, 'B6107', 'JBU107', 'seed', 'seed'),  -- 949 nm
  ('JBU', 'KBOS', 'KLAS', 7, 304, 'B6109', 'JBU109', 'seed', 'seed'),  -- 2064 nm
  ('JBU', 'KJFK', 'EGLL', 7, 425, 'B6111', 'JBU111', 'seed', 'seed'),  -- 2991 nm
  ('ASA', 'KSEA', 'KLAX', 7, 143, 'AS101', 'ASA101', 'seed', 'seed'),  -- 830 nm
  ('ASA', 'KSEA', 'KSFO', 7, 112, 'AS103', 'ASA103', 'seed', 'seed'),  -- 590 nm
  ('ASA', 'KSEA', 'KJFK', 7, 309, 'AS105', 'ASA105', 'seed', 'seed'),  -- 2099 nm
  ('ASA', 'KSEA', 'PHNL', 7, 338, 'AS107', 'ASA107', 'seed', 'seed'),  -- 2326 nm
  ('ASA', 'KSEA', 'KBOS', 7, 317, 'AS109', 'ASA109', 'seed', 'seed'),  -- 2163 nm
  ('ASA', 'KSEA', 'KPHX', 7, 160, 'AS111', 'ASA111', 'seed', 'seed'),  -- 962 nm
  ('KAL', 'RKSI', 'KJFK', 7, 816, 'KE101', 'KAL101', 'seed', 'seed'),  -- 5987 nm
  ('KAL', 'RKSI', 'KLAX', 7, 713, 'KE103', 'KAL103', 'seed', 'seed'),  -- 5197 nm
  ('KAL', 'RKSI', 'KATL', 7, 844, 'KE105', 'KAL105', 'seed', 'seed'),  -- 6203 nm
  ('KAL', 'RKSI', 'EGLL', 7, 659, 'KE107', 'KAL107', 'seed', 'seed'),  -- 4785 nm
  ('KAL', 'RKSI', 'LFPG', 7, 664, 'KE109', 'KAL109', 'seed', 'seed'),  -- 4820 nm
  ('KAL', 'RKSI', 'EDDF', 7, 637, 'KE111', 'KAL111', 'seed', 'seed'),  -- 4613 nm
  ('KAL', 'RKSI', 'RJAA', 7, 124, 'KE113', 'KAL113', 'seed', 'seed'),  -- 679 nm
  ('KAL', 'RKSI', 'VHHH', 7, 181, 'KE115', 'KAL115', 'seed', 'seed'),  -- 1118 nm
  ('KAL', 'RKSI', 'WSSS', 7, 361, 'KE117', 'KAL117', 'seed', 'seed'),  -- 2499 nm
  ('KAL', 'RKSS', 'RKPC', 7, 67, 'KE119', 'KAL119', 'seed', 'seed'),  -- 243 nm
  ('KAL', 'RKSS', 'RJTT', 7, 118, 'KE121', 'KAL121', 'seed', 'seed'),  -- 637 nm
  ('KAL', 'RKSI', 'KSFO', 7, 675, 'KE123', 'KAL123', 'seed', 'seed'),  -- 4906 nm
  ('AAR', 'RKSI', 'KLAX', 7, 713, 'OZ101', 'AAR101', 'seed', 'seed'),  -- 5197 nm
  ('AAR', 'RKSI', 'KJFK', 7, 816, 'OZ103', 'AAR103', 'seed', 'seed'),  -- 5987 nm
  ('AAR', 'RKSI', 'RJAA', 7, 124, 'OZ105', 'AAR105', 'seed', 'seed'),  -- 679 nm
  ('AAR', 'RKSS', 'RKPC', 7, 67, 'OZ107', 'AAR107', 'seed', 'seed'),  -- 243 nm
  ('AAR', 'RKSI', 'VTBS', 7, 293, 'OZ109', 'AAR109', 'seed', 'seed'),  -- 1981 nm
  ('AAR', 'RKSI', 'EDDF', 7, 637, 'OZ111', 'AAR111', 'seed', 'seed'),  -- 4613 nm
  ('AAR', 'RKSS', 'RJTT', 7, 118, 'OZ113', 'AAR113', 'seed', 'seed'),  -- 637 nm
  ('DAL', 'KATL', 'KJFK', 7, 121, 'DL101', 'DAL101', 'seed', 'seed'),  -- 660 nm
  ('DAL', 'KATL', 'KLAX', 7, 255, 'DL103', 'DAL103', 'seed', 'seed'),  -- 1688 nm
  ('DAL', 'KDTW', 'KATL', 7, 102, 'DL105', 'DAL105', 'seed', 'seed'),  -- 517 nm
  ('DAL', 'KMSP', 'KATL', 7, 138, 'DL107', 'DAL107', 'seed', 'seed'),  -- 788 nm
  ('DAL', 'KJFK', 'EGLL', 7, 425, 'DL109', 'DAL109', 'seed', 'seed'),  -- 2991 nm
  ('DAL', 'KATL', 'RKSI', 7, 844, 'DL111', 'DAL111', 'seed', 'seed'),  -- 6203 nm
  ('DAL', 'KSEA', 'RKSI', 7, 625, 'DL113', 'DAL113', 'seed', 'seed'),  -- 4521 nm
  ('DAL', 'KSLC', 'KATL', 7, 215, 'DL115', 'DAL115', 'seed', 'seed'),  -- 1379 nm
  ('DAL', 'KJFK', 'KLAX', 7, 315, 'DL117', 'DAL117', 'seed', 'seed'),  -- 2146 nm
  ('DAL', 'KATL', 'KMIA', 7, 103, 'DL119', 'DAL119', 'seed', 'seed'),  -- 518 nm
  ('UAL', 'KSFO', 'KORD', 7, 244, 'UA101', 'UAL101', 'seed', 'seed'),  -- 1600 nm
  ('UAL', 'KEWR', 'KSFO', 7, 325, 'UA103', 'UAL103', 'seed', 'seed'),  -- 2224 nm
  ('UAL', 'KORD', 'KDEN', 7, 135, 'UA105', 'UAL105', 'seed', 'seed'),  -- 770 nm
  ('UAL', 'KDEN', 'KIAH', 7, 133, 'UA107', 'UAL107', 'seed', 'seed'),  -- 749 nm
  ('UAL', 'KSFO', 'RJTT', 7, 619, 'UA109', 'UAL109', 'seed', 'seed'),  -- 4474 nm
  ('UAL', 'KSFO', 'RKSI', 7, 675, 'UA111', 'UAL111', 'seed', 'seed'),  -- 4906 nm
  ('UAL', 'KEWR', 'EGLL', 7, 427, 'UA113', 'UAL113', 'seed', 'seed'),  -- 3003 nm
  ('UAL', 'KIAH', 'KEWR', 7, 193, 'UA115', 'UAL115', 'seed', 'seed'),  -- 1215 nm
  ('UAL', 'KSFO', 'KLAX', 7, 73, 'UA117', 'UAL117', 'seed', 'seed'),  -- 293 nm
  ('UAL', 'KIAD', 'EDDF', 7, 496, 'UA119', 'UAL119', 'seed', 'seed'),  -- 3537 nm
  ('SIA', 'WSSS', 'EGLL', 7, 802, 'SQ101', 'SIA101', 'seed', 'seed'),  -- 5877 nm
  ('SIA', 'WSSS', 'RJAA', 7, 412, 'SQ103', 'SIA103', 'seed', 'seed'),  -- 2893 nm
  ('SIA', 'WSSS', 'RKSI', 7, 361, 'SQ105', 'SIA105', 'seed', 'seed'),  -- 2499 nm
  ('SIA', 'WSSS', 'YSSY', 7, 478, 'SQ107', 'SIA107', 'seed', 'seed'),  -- 3398 nm
  ('SIA', 'WSSS', 'VHHH', 7, 216, 'SQ109', 'SIA109', 'seed', 'seed'),  -- 1385 nm
  ('SIA', 'WSSS', 'VTBS', 7, 135, 'SQ111', 'SIA111', 'seed', 'seed'),  -- 765 nm
  ('SIA', 'WSSS', 'EDDF', 7, 759, 'SQ113', 'SIA113', 'seed', 'seed'),  -- 5550 nm
  ('BAW', 'EGLL', 'KJFK', 7, 425, 'BA101', 'BAW101', 'seed', 'seed'),  -- 2991 nm
  ('BAW', 'EGLL', 'EDDF', 7, 81, 'BA103', 'BAW103', 'seed', 'seed'),  -- 354 nm
  ('BAW', 'EGLL', 'LFPG', 7, 59, 'BA105', 'BAW105', 'seed', 'seed'),  -- 187 nm
  ('BAW', 'EGLL', 'EHAM', 7, 61, 'BA107', 'BAW107', 'seed', 'seed'),  -- 200 nm
  ('BAW', 'EGLL', 'OMDB', 7, 422, 'BA109', 'BAW109', 'seed', 'seed'),  -- 2969 nm
  ('BAW', 'EGLL', 'KLAX', 7, 652, 'BA111', 'BAW111', 'seed', 'seed'),  -- 4730 nm
  ('BAW', 'EGLL', 'WSSS', 7, 802, 'BA113', 'BAW113', 'seed', 'seed'),  -- 5877 nm
  ('BAW', 'EGLL', 'LEMD', 7, 123, 'BA115', 'BAW115', 'seed', 'seed'),  -- 673 nm
  ('BAW', 'EGLL', 'LIRF', 7, 137, 'BA117', 'BAW117', 'seed', 'seed'),  -- 780 nm
  ('DLH', 'EDDF', 'EGLL', 7, 81, 'LH101', 'DLH101', 'seed', 'seed'),  -- 354 nm
  ('DLH', 'EDDF', 'LFPG', 7, 67, 'LH103', 'DLH103', 'seed', 'seed'),  -- 242 nm
  ('DLH', 'EDDF', 'KJFK', 7, 471, 'LH105', 'DLH105', 'seed', 'seed'),  -- 3342 nm
  ('DLH', 'EDDF', 'RKSI', 7, 637, 'LH107', 'DLH107', 'seed', 'seed'),  -- 4613 nm
  ('DLH', 'EDDF', 'LEMD', 7, 135, 'LH109', 'DLH109', 'seed', 'seed'),  -- 768 nm
  ('DLH', 'EDDF', 'LSZH', 7, 55, 'LH111', 'DLH111', 'seed', 'seed'),  -- 154 nm
  ('DLH', 'EDDF', 'EHAM', 7, 61, 'LH113', 'DLH113', 'seed', 'seed'),  -- 198 nm
  ('DLH', 'EDDF', 'LOWW', 7, 79, 'LH115', 'DLH115', 'seed', 'seed'),  -- 335 nm
  ('DLH', 'EDDF', 'EKCH', 7, 83, 'LH117', 'DLH117', 'seed', 'seed'),  -- 366 nm
  ('DLH', 'EDDM', 'EDDF', 7, 56, 'LH119', 'DLH119', 'seed', 'seed'),  -- 161 nm
  ('DLH', 'EDDM', 'ESSA', 7, 128, 'LH121', 'DLH121', 'seed', 'seed'),  -- 711 nm
  ('DLH', 'EDDF', 'ENGM', 7, 115, 'LH123', 'DLH123', 'seed', 'seed'),  -- 612 nm
  ('JAL', 'RJTT', 'RKSS', 7, 118, 'JL101', 'JAL101', 'seed', 'seed'),  -- 637 nm
  ('JAL', 'RJTT', 'KJFK', 7, 801, 'JL103', 'JAL103', 'seed', 'seed'),  -- 5872 nm
  ('JAL', 'RJTT', 'RJOO', 7, 63, 'JL105', 'JAL105', 'seed', 'seed'),  -- 218 nm
  ('JAL', 'RJTT', 'VHHH', 7, 239, 'JL107', 'JAL107', 'seed', 'seed'),  -- 1567 nm
  ('JAL', 'RJAA', 'RKSI', 7, 124, 'JL109', 'JAL109', 'seed', 'seed'),  -- 679 nm
  ('JAL', 'RJTT', 'WSSS', 7, 408, 'JL111', 'JAL111', 'seed', 'seed');  -- 2862 nm

-- Concorde Archive (store pack archive_concorde): British Airways' London Concorde routes,
-- beside its current ones; block times are the ones FlightService keeps for Concorde legs.
INSERT INTO routes(airline_icao, origin, dest, weekly_freq, block_time_min, flight_iata, flight_icao, source, confidence, archive_pack_id) VALUES
  ('BAW', 'EGLL', 'KJFK', 7, 215, 'BA1', 'BAW1', 'seed', 'seed', 'archive_concorde'),
  ('BAW', 'KJFK', 'EGLL', 7, 200, 'BA2', 'BAW2', 'seed', 'seed', 'archive_concorde'),
  ('BAW', 'EGLL', 'TBPB', 1, 260, 'BA271', 'BAW271', 'seed', 'seed', 'archive_concorde'),
  ('BAW', 'TBPB', 'EGLL', 1, 250, 'BA272', 'BAW272', 'seed', 'seed', 'archive_concorde');
