-- The authentication server's tables. The connection strings Authentication, Game and
-- Configuration of Web.config may name one database or three; this file makes them in one.
CREATE DATABASE IF NOT EXISTS eod CHARACTER SET utf8mb4;
USE eod;

-- Authentication
CREATE TABLE IF NOT EXISTS account_user (
    user_id BIGINT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
    serial_code VARCHAR(32) NOT NULL UNIQUE,
    authentication_number BIGINT UNSIGNED NOT NULL DEFAULT 0,
    state TINYINT NOT NULL DEFAULT 0,
    sanctions_end_datetime DATETIME NOT NULL DEFAULT '1000-01-01 00:00:00',
    nickname VARCHAR(96) NOT NULL DEFAULT '',
    join_datetime DATETIME NOT NULL,
    last_login_datetime DATETIME NOT NULL,
    application_version INT UNSIGNED NOT NULL DEFAULT 0,
    game_data_version INT UNSIGNED NOT NULL DEFAULT 0,
    platform_type TINYINT NOT NULL DEFAULT 0,
    device_model VARCHAR(128) NOT NULL DEFAULT '',
    device_os VARCHAR(128) NOT NULL DEFAULT '',
    INDEX (authentication_number)
);

CREATE TABLE IF NOT EXISTS account_relationship (
    account VARCHAR(128) NOT NULL PRIMARY KEY,
    user_id BIGINT UNSIGNED NOT NULL,
    relation_type INT NOT NULL,
    related BOOLEAN NOT NULL DEFAULT TRUE,
    INDEX (user_id)
);

-- Game
CREATE TABLE IF NOT EXISTS player (
    user_id BIGINT UNSIGNED NOT NULL PRIMARY KEY,
    authentication_number BIGINT UNSIGNED NOT NULL DEFAULT 0,
    nickname VARCHAR(96) NOT NULL DEFAULT '',
    notice_state INT UNSIGNED NOT NULL DEFAULT 0,
    vip_level TINYINT NOT NULL DEFAULT 0,
    vip_point INT NOT NULL DEFAULT 0,
    guardian_level INT NOT NULL DEFAULT 0,
    guardian_experience BIGINT NOT NULL DEFAULT 0,
    guardian_stone_enhance_point TINYINT NOT NULL DEFAULT 0,
    money_gamecash_by_purchase INT NOT NULL DEFAULT 0,
    money_gamecash_by_bonus INT NOT NULL DEFAULT 0,
    friendship_point INT NOT NULL DEFAULT 0,
    remain_monthly_reward_count TINYINT NOT NULL DEFAULT 0,
    current_bought_premium_package INT NOT NULL DEFAULT 0,
    deletable_friend_count TINYINT NOT NULL DEFAULT 0,
    last_accessed_datetime DATETIME NOT NULL DEFAULT '1000-01-01 00:00:00',
    last_played_character BIGINT UNSIGNED NOT NULL DEFAULT 0,
    enable_to_change_nickname BOOLEAN NOT NULL DEFAULT TRUE,
    representative_character BIGINT UNSIGNED NOT NULL DEFAULT 0,
    enable_to_change_representative_character_datetime DATETIME NOT NULL DEFAULT '1000-01-01 00:00:00',
    joined_guild_id BIGINT UNSIGNED NOT NULL DEFAULT 0,
    joined_guild_grade INT NOT NULL DEFAULT 0,
    guild_contribution_point INT NOT NULL DEFAULT 0,
    left_guild_id BIGINT UNSIGNED NOT NULL DEFAULT 0,
    is_completed_tutorial BOOLEAN NOT NULL DEFAULT FALSE,
    enable_to_guild_activity_datetime DATETIME NOT NULL DEFAULT '1000-01-01 00:00:00',
    guild_attendance_datetime DATETIME NOT NULL DEFAULT '1000-01-01 00:00:00',
    related_account_facebook VARCHAR(128) NOT NULL DEFAULT '',
    join_datetime DATETIME NOT NULL
);

-- Configuration
-- state: 0 initial production, 1 row test (between start_date and end_date), other values as
-- the operator defines them.
CREATE TABLE IF NOT EXISTS game_service (
    service_location INT NOT NULL,
    market_type INT NOT NULL,
    app_version_major INT NOT NULL,
    app_version_minor INT NOT NULL,
    access_link_live VARCHAR(255) NOT NULL,
    access_link_stage VARCHAR(255) NOT NULL,
    state INT NOT NULL DEFAULT 0,
    start_date DATETIME NOT NULL,
    end_date DATETIME NOT NULL,
    PRIMARY KEY (service_location, market_type)
);

CREATE TABLE IF NOT EXISTS game_database (
    game_database_id TINYINT UNSIGNED NOT NULL PRIMARY KEY,
    next_user_id BIGINT UNSIGNED NOT NULL DEFAULT 1
);

-- server_type: 1 game, 2 chatting, 3 party, 4 occupation war, 5 ranking.
CREATE TABLE IF NOT EXISTS server (
    server_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    server_type TINYINT NOT NULL,
    url VARCHAR(255) NOT NULL,
    port INT NOT NULL,
    recently_access_count INT NOT NULL DEFAULT 0,
    INDEX (server_type)
);
